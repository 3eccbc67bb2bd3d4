/*
 * Entry point plus the settings dialog and its hotkey box. Main resolves the profile folder,
 * handles the one-shot --configure command, then allows a single instance per session through a
 * named mutex. It shows first-run setup when no save folder exists and runs TrayHost until exit.
 * SettingsWindow edits the save folder and the shortcut fields by reflecting over Settings field
 * names. HotkeyBox records a key combination as its integer Keys value.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
namespace JiaXinTie;
static class Program
{
    [STAThread] public static int Main(string[] args)
    {
        Native.EnableDpi();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The default profile lives under local app data. "--profile <dir>" overrides it, and a
        // relative path resolves against the current directory.
        Settings.ProfileDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JiaXinTie");
        int profileIndex=Array.IndexOf(args,"--profile");
        if(profileIndex>=0&&profileIndex+1<args.Length)
            Settings.ProfileDirectory=Path.GetFullPath(args[profileIndex+1]);
        // "--configure <folder>" must be the first argument. It validates and stores the folder,
        // then exits with 0 or 1 without taking the mutex or showing the tray.
        if(args.Length>1&&args[0]=="--configure")
        {
            try
            {
                ShotStore.ValidateWritable(args[1]);
                Settings configured=Settings.Load();
                configured.SaveDirectory=Path.GetFullPath(args[1]);
                configured.Save();
                return 0;
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message,"夹心贴 · 保存目录不可用");
                return 1;
            }
        }
        bool demo=args.Contains("--demo");
        string suffix=demo?".Demo":"";
        // The "Local\" prefix scopes the name to the current session. The ".Demo" suffix gives
        // demo runs their own mutex, so a demo and a normal copy can run side by side.
        using(var mutex=new Mutex(true,"Local\\JiaXinTie.Singleton.v1"+suffix,out bool owner))
        {
            if(!owner)
            {
                MessageBox.Show("夹心贴已经在运行，可以在系统托盘找到它。","夹心贴");
                return 0;
            }
            try
            {
                Settings settings=Settings.Load();
                // A blank or missing save folder forces the setup dialog. Cancelling it exits with
                // 0 before the tray starts.
                if(string.IsNullOrWhiteSpace(settings.SaveDirectory)||!Directory.Exists(settings.SaveDirectory))
                {
                    using(var setup=new SettingsWindow(settings,true,null))
                        if(setup.ShowDialog()!=DialogResult.OK)return 0;
                }
                // Once this handler is registered, UI-thread exceptions raised while the tray runs
                // are shown in a message box.
                Application.ThreadException+=delegate(object sender,ThreadExceptionEventArgs e){ShowError(e.Exception);};
                using(var host=new TrayHost(settings,demo,args.Contains("--capture")))
                    Application.Run(host);
                return 0;
            }
            catch(Exception e)
            {
                ShowError(e);
                return 1;
            }
        }
    }
    public static void ShowError(Exception e)
    {
        MessageBox.Show("操作没有完成："+e.Message,"夹心贴",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
    }
}
public sealed class SettingsWindow:Form
{
    /// <summary>
    /// hotkeys is keyed by Settings field name, which is the same key used to read and write each
    /// value through reflection.
    /// </summary>
    TextBox folder;Settings settings;System.Collections.Generic.Dictionary<string,HotkeyBox> hotkeys=new System.Collections.Generic.Dictionary<string,HotkeyBox>();
    public SettingsWindow(Settings current,bool firstRun,string hotkeyStatus)
    {
        settings=current;Theme.Form(this);Text=firstRun?"夹心贴 · 首次设置":"夹心贴 · 设置";
        ClientSize=new Size(560,650);FormBorderStyle=FormBorderStyle.FixedDialog;StartPosition=FormStartPosition.CenterScreen;MaximizeBox=false;MinimizeBox=false;
        var logo=new PictureBox{Image=Theme.Logo(),SizeMode=PictureBoxSizeMode.Zoom,Bounds=new Rectangle(28,24,40,44)};
        Controls.Add(logo);
        Controls.Add(new Label{Text="夹心贴",Font=new Font(Font.FontFamily,16F),AutoSize=true,Location=new Point(82,29)});
        Controls.Add(new Label{Text="保存位置",AutoSize=true,Location=new Point(28,102)});
        // When no folder is stored yet, a subfolder of the user's Pictures folder is suggested.
        folder=new TextBox{Bounds=new Rectangle(28,130,408,28),Text=current.SaveDirectory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),"夹心贴"),AccessibleName="截图保存文件夹"};
        Controls.Add(folder);
        var browse=Theme.Button("浏览…",false);browse.Bounds=new Rectangle(448,126,84,32);
        browse.Click+=delegate
        {
            using(var folderBrowser=new FolderBrowserDialog())
            {
                folderBrowser.Description="选择夹心贴的截图保存文件夹";folderBrowser.SelectedPath=folder.Text;folderBrowser.ShowNewFolderButton=true;
                if(folderBrowser.ShowDialog(this)==DialogResult.OK)folder.Text=folderBrowser.SelectedPath;
            }
        };
        Controls.Add(browse);
        Controls.Add(new Label{Bounds=new Rectangle(28,170,504,24),Text="按保存键直接存入此处；「缓存」子文件夹保留最近 3 张。",ForeColor=Color.DimGray});
        Controls.Add(new Label{Text="快捷键",AutoSize=true,Location=new Point(28,210)});
        // keyFields and keyLabels are parallel arrays and must stay in the same order. Each field
        // name must be a public int field of Settings, or the GetField lookup and cast below fail.
        string[] keyFields={"CaptureKey","CopyKey","SaveKey","PinKey","TogglePinsKey","AutoCopyKey","CancelKey","UndoKey","RedoKey","ResetZoomKey"};
        string[] keyLabels={"开始截图（全局）","框选后复制","直接保存","贴图（全局）","显隐贴图（全局）","框选即复制（全局）","取消 / 删除贴图","撤销标注","重做标注","贴图原始大小"};
        for(int row=0;row<keyFields.Length;row++)
        {
            // Rows are 29px apart starting at 241. The tenth row lands at 502, which keeps it
            // above the status label at 540.
            int y=241+row*29;
            Controls.Add(new Label{Text=keyLabels[row],Location=new Point(28,y+3),Size=new Size(330,24)});
            var box=new HotkeyBox{Location=new Point(388,y),Size=new Size(144,25),AccessibleName=keyLabels[row]+"快捷键"};
            box.KeyValue=(int)typeof(Settings).GetField(keyFields[row]).GetValue(settings);
            hotkeys[keyFields[row]]=box;
            Controls.Add(box);
        }
        // A non-empty hotkeyStatus replaces the usage hint and is shown in red-brown.
        Controls.Add(new Label{Bounds=new Rectangle(28,540,504,44),Text=hotkeyStatus??"点击按键框后按下新快捷键。\n输入标注文字时，快捷键暂停，文字输入优先。",
            ForeColor=string.IsNullOrEmpty(hotkeyStatus)?Color.DimGray:Color.FromArgb(172,72,57)});
        var save=Theme.Button(firstRun?"完成":"保存",true);save.Bounds=new Rectangle(432,602,100,34);save.Click+=delegate
        {
            try
            {
                // Validation happens before anything is written. Starting from a new Settings
                // means any public field not edited here takes its default value.
                string directory=folder.Text.Trim();ShotStore.ValidateWritable(directory);
                Settings updated=new Settings();updated.SaveDirectory=Path.GetFullPath(directory);
                foreach(System.Collections.Generic.KeyValuePair<string,HotkeyBox> pair in hotkeys)
                    typeof(Settings).GetField(pair.Key).SetValue(updated,pair.Value.KeyValue);
                Shortcuts.Validate(updated);
                updated.Save();
                // The values are copied into the caller's Settings object so existing holders of
                // that reference see them. This runs only after Save succeeds.
                foreach(System.Reflection.FieldInfo field in typeof(Settings).GetFields(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance))
                    field.SetValue(settings,field.GetValue(updated));
                DialogResult=DialogResult.OK;Close();
            }
            catch(Exception ex){Program.ShowError(ex);}
        };
        Controls.Add(save);
        var cancel=Theme.Button("取消",false);cancel.Bounds=new Rectangle(334,602,86,34);
        cancel.DialogResult=DialogResult.Cancel;Controls.Add(cancel);
        CancelButton=cancel;AcceptButton=save;
        var reset=Theme.Button("恢复默认按键",false);reset.Bounds=new Rectangle(18,602,134,34);
        reset.FlatAppearance.BorderSize=0;reset.ForeColor=Color.DimGray;
        reset.Click+=delegate
        {
            // Reset only refills the boxes with the defaults; nothing is saved until Save is
            // pressed.
            Settings defaults=new Settings();foreach(System.Collections.Generic.KeyValuePair<string,HotkeyBox> pair in hotkeys)
            pair.Value.KeyValue=(int)typeof(Settings).GetField(pair.Key).GetValue(defaults);
        };
        Controls.Add(reset);
        // The PictureBox does not dispose its image, so the logo bitmap from Theme.Logo is freed
        // here.
        FormClosed+=delegate{logo.Image.Dispose();};
    }
}
public sealed class HotkeyBox:TextBox
{
    int value;
    public int KeyValue
    {
        get{return value;}
        set{this.value=value;Text=Shortcuts.Label(value);}
    }
    public HotkeyBox()
    {
        ReadOnly=true;BackColor=Color.FromArgb(247,248,250);BorderStyle=BorderStyle.FixedSingle;
        TextAlign=HorizontalAlignment.Center;Cursor=Cursors.Hand;
    }
    protected override bool ProcessCmdKey(ref Message msg,Keys keyData)
    {
        // Tab passes through so that focus can still move between controls. Every other key is
        // swallowed by returning true, so nothing is typed. Only combinations that
        // Shortcuts.Usable accepts, modifier bits included, replace the stored value.
        if((keyData&Keys.KeyCode)==Keys.Tab)return base.ProcessCmdKey(ref msg,keyData);
        if(Shortcuts.Usable(keyData))KeyValue=(int)keyData;
        return true;
    }
}
