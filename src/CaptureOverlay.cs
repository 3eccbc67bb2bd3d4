/*
 * Runs a full-screen capture session over a bitmap of the whole virtual desktop, which the form
 * shows in client coordinates. Mouse handlers act as a small state machine: they create a
 * selection, move it or resize it, then either draw a mark or erase one inside it, using
 * coordinates relative to the selection. Marks are kept in a list in drawing order. Each add or
 * erase pushes an AnnotationEdit onto an undo stack, and any new edit clears the redo stack.
 * Painting is delegated to CaptureRenderer and only changed regions are invalidated. Finish
 * renders the selection with its marks, hands the bitmap to the completion callback and closes the
 * form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JiaXinTie
{
    /// <summary>
    /// What Finish hands the finished selection to the completion callback for.
    /// </summary>
    public enum CaptureAction { Copy, Save, Pin }
    public sealed class CaptureOverlay : Form
    {
        /// <summary>
        /// One undoable step. Index is the mark's position in the marks list at the time of the
        /// edit. Added is true for drawing a mark and false for erasing one, so undo does the
        /// opposite operation at that index.
        /// </summary>
        private sealed class AnnotationEdit
        {
            public Mark Mark;
            public int Index;
            public bool Added;
        }
        /// <summary>
        /// The overlay owns this bitmap and disposes it in Dispose, where null also marks the
        /// overlay as already disposed.
        /// </summary>
        private Bitmap desktop;
        /// <summary>
        /// In client coordinates; Rectangle.Empty means nothing is selected yet.
        /// </summary>
        private Rectangle selection;
        private readonly List<Mark> marks = new List<Mark>();
        private readonly Stack<AnnotationEdit> history = new Stack<AnnotationEdit>();
        private readonly Stack<AnnotationEdit> undone = new Stack<AnnotationEdit>();
        private CaptureRenderer renderer;
        /// <summary>
        /// The mark being dragged out, or the text mark waiting for its text box to be committed;
        /// null otherwise.
        /// </summary>
        private Mark current;
        private DrawTool tool = DrawTool.Move;
        /// <summary>
        /// Clamped pointer position at mouse-down; moves add the pointer's offset from it to
        /// beforeMove.
        /// </summary>
        private Point anchor;
        private Point selectionStart;
        private bool dragging, moving, resizing, erasing, completing, autoCopy;
        /// <summary>
        /// Index into the list returned by Handles, or -1 when no handle is grabbed.
        /// </summary>
        private int resizeHandle = -1;
        private Rectangle beforeMove;
        private Action<Bitmap, CaptureAction> complete;
        private FlowLayoutPanel toolbar;
        private FlowLayoutPanel toolOptions;
        private TextBox textEntry;
        private Dictionary<DrawTool, Button> toolButtons = new Dictionary<DrawTool, Button>();
        private Color color = Color.FromArgb(242, 65, 65);
        /// <summary>
        /// Highlighter marks use five times this width.
        /// </summary>
        private float strokeWidth = 3;
        private ToolTip toolbarTips = new ToolTip { InitialDelay = 350, ReshowDelay = 100 };
        /// <summary>
        /// Screen rectangle the form covers; subtracting its origin converts screen points into
        /// client points.
        /// </summary>
        private Rectangle virtualBounds;
        private Settings shortcuts;

        /// <summary>
        /// Setting Bounds to the passed rectangle makes client (0,0) match the desktop bitmap's
        /// top-left.
        /// </summary>
        public CaptureOverlay(Bitmap desktop, Rectangle bounds, bool autoCopy, Settings shortcuts, Action<Bitmap, CaptureAction> complete)
        {
            Theme.Form(this);
            AutoScaleMode = AutoScaleMode.None;
            this.desktop = desktop; virtualBounds = bounds; this.autoCopy = autoCopy;
            this.complete = complete; this.shortcuts = shortcuts; renderer = new CaptureRenderer(desktop);
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = true; TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds; Text = "夹心贴 · 截图"; KeyPreview = true; DoubleBuffered = true;
            Cursor = Cursors.Cross;
            // With Opaque set, no background is erased, so every paint must cover its whole clip
            // rectangle through the renderer.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BuildToolbar();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && desktop != null)
            {
                renderer.Dispose(); desktop.Dispose(); desktop = null; toolbarTips.Dispose();
                // Each button image is created per button, so the images are disposed here along
                // with the form.
                foreach (var panel in new[] { toolbar, toolOptions }) if (panel != null)
                    foreach (Control control in panel.Controls) if (control is Button b && b.Image != null) b.Image.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Buttons appear in the order they are added. Calling SetTool(Move) at the end paints
        /// every tool button in its inactive colours, which needs toolButtons to be filled first.
        /// </summary>
        private void BuildToolbar()
        {
            toolbar = new CaptureToolbar { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(3),
                WrapContents = false, Visible = false, AccessibleName = "截图工具栏" };
            Controls.Add(toolbar);
            AddTool("矩形", DrawTool.Rectangle); AddTool("圆形", DrawTool.Ellipse);
            AddTool("直线", DrawTool.Line); AddTool("箭头", DrawTool.Arrow);
            AddTool("画笔", DrawTool.Pen); AddTool("荧光笔", DrawTool.Highlighter);
            AddTool("马赛克", DrawTool.Mosaic); AddTool("文字", DrawTool.Text);
            AddTool("橡皮擦", DrawTool.Eraser);
            BarSeparator();
            // The shortcut labels are read once here, so the tooltips show the keys configured
            // when the overlay opened.
            var undo = BarButton("撤销", "撤销 " + Shortcuts.Label(shortcuts.UndoKey)); undo.Click += (s, ev) => Undo();
            var redo = BarButton("重做", "重做 " + Shortcuts.Label(shortcuts.RedoKey)); redo.Click += (s, ev) => Redo();
            BarSeparator();
            var save = BarButton("保存", "保存 " + Shortcuts.Label(shortcuts.SaveKey)); save.Click += (s, ev) => Finish(CaptureAction.Save);
            var pin = BarButton("贴图", "贴图 " + Shortcuts.Label(shortcuts.PinKey)); pin.Click += (s, ev) => Finish(CaptureAction.Pin);
            var cancel = BarButton("取消", "取消 " + Shortcuts.Label(shortcuts.CancelKey)); cancel.Click += (s, ev) => Close();
            var done = BarButton("完成", "复制 " + Shortcuts.Label(shortcuts.CopyKey)); done.Click += (s, ev) => Finish(CaptureAction.Copy);
            BuildOptions(); SetTool(DrawTool.Move);
        }
        /// <summary>
        /// Appends to the toolbar, so the order of calls sets the button order.
        /// </summary>
        private Button BarButton(string icon, string hint)
        {
            var button = Theme.Button("", false);
            button.Size = new Size(30, 28);
            button.Image = Theme.ToolIcon(icon, Theme.Ink);
            button.FlatAppearance.BorderSize = 0;
            button.AccessibleName = hint;
            toolbarTips.SetToolTip(button, hint);
            button.Padding = new Padding(1);
            button.Margin = new Padding(0);
            button.TabStop = false;
            toolbar.Controls.Add(button);
            return button;
        }
        private void BarSeparator()
        {
            toolbar.Controls.Add(new Panel { Width = 1, Height = 18, BackColor = Color.FromArgb(205, 209, 214), Margin = new Padding(4, 5, 4, 0) });
        }
        private void AddTool(string label, DrawTool value)
        {
            var button = BarButton(label, value == DrawTool.Eraser ? "橡皮擦 · 擦除标注" : label);
            // Tag keeps the label so SetTool can redraw the icon in the active or inactive colour.
            button.Tag = label;
            // Text still pending is committed before the tool changes. Clicking the already-active
            // tool toggles back to Move.
            button.Click += (s, ev) => { CommitText(); SetTool(tool == value ? DrawTool.Move : value); };
            toolButtons[value] = button;
        }
        /// <summary>
        /// Builds the second bar: three stroke widths, a divider, seven preset colours and a custom
        /// colour picker. PlaceToolbar shows this bar only for drawing tools.
        /// </summary>
        private void BuildOptions()
        {
            toolOptions = new CaptureToolbar { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(3),
                WrapContents = false, Visible = false, AccessibleName = "标注选项" };
            Controls.Add(toolOptions);
            foreach (int size in new[] { 2, 4, 7 })
            {
                var width = OptionButton("粗细 " + size, "粗细", Color.FromArgb(70, 75, 81), size); width.Click += (s, ev) => strokeWidth = size;
            }
            toolOptions.Controls.Add(new Panel { Width = 1, Height = 16, BackColor = Color.LightGray, Margin = new Padding(4, 4, 4, 0) });
            foreach (Color c in new[] { Color.FromArgb(242, 65, 65), Color.FromArgb(255, 192, 0), Color.FromArgb(82, 176, 57), Color.FromArgb(0, 120, 215), Color.FromArgb(153, 76, 209), Color.FromArgb(40, 42, 45), Color.White })
            {
                var button = OptionButton("颜色 " + c.ToArgb().ToString("X8"), "颜色", c, 0);
                button.Click += (s, ev) => { CommitText(); color = c; };
            }
            var picker = OptionButton("自定义颜色", "调色板", Theme.Ink, 0);
            // The dialog opens on the current colour; cancelling leaves the colour unchanged.
            picker.Click += (s, ev) => { CommitText(); using (var dialog = new ColorDialog { Color = color, FullOpen = true }) if (dialog.ShowDialog(this) == DialogResult.OK) color = dialog.Color; };
        }
        private Button OptionButton(string hint, string icon, Color ink, int diameter)
        {
            var button = Theme.Button("", false); button.Size = new Size(22, 24); button.Margin = new Padding(0); button.TabStop = false;
            button.FlatAppearance.BorderSize = 0;
            // A diameter of 0 selects a named tool icon; any other value draws a dot of that size,
            // used for the width buttons.
            button.Image = diameter == 0 ? Theme.ToolIcon(icon, ink) : Theme.DotIcon(diameter, ink);
            button.AccessibleName = hint;
            toolbarTips.SetToolTip(button, hint);
            toolOptions.Controls.Add(button);
            return button;
        }
        /// <summary>
        /// Swaps each tool button's colours and icon, disposing the old icon first. It repositions
        /// the toolbar, because the options bar appears only for drawing tools, and refocuses the
        /// form so shortcut keys reach ProcessCmdKey.
        /// </summary>
        private void SetTool(DrawTool value)
        {
            tool = value; Cursor = tool == DrawTool.Move ? Cursors.SizeAll : Cursors.Cross;
            foreach (var item in toolButtons)
            {
                bool active = item.Key == tool;
                item.Value.BackColor = active ? Theme.Accent : Color.White;
                item.Value.FlatAppearance.MouseOverBackColor = active ? Theme.Accent : Color.FromArgb(229, 239, 252);
                item.Value.Image.Dispose();
                item.Value.Image = Theme.ToolIcon((string)item.Value.Tag, active ? Color.White : Theme.Ink);
            }
            if (!selection.IsEmpty) PlaceToolbar();
            Focus();
        }
        /// <summary>
        /// The renderer draws the image, the dimming and the marks, including the in-progress one.
        /// On top of that come the selection frame, its eight handles and a size badge 32 px above,
        /// never higher than y = 8. With no selection yet, a hint is centred on the monitor under
        /// the cursor. The monitor is converted to client coordinates, e.g. a monitor at screen x
        /// 1920, 1920 wide, with a 200 px hint gives x = 1920 + 860.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            renderer.Paint(g, e.ClipRectangle, selection, marks, current);
            if (!selection.IsEmpty)
            {
                using (Pen pen = new Pen(Theme.Accent, 1)) { g.DrawRectangle(pen, selection); foreach (Rectangle handle in Handles()) { g.FillRectangle(Brushes.White, handle); g.DrawRectangle(pen, handle); } }
                var label = selection.Width + " × " + selection.Height; DrawBadge(g, label, new Point(selection.Left, Math.Max(8, selection.Top - 32)));
            }
            if (selection.IsEmpty)
            {
                Rectangle monitor = Screen.FromPoint(Cursor.Position).Bounds; var hint = "拖动选择区域 · " + Shortcuts.Label(shortcuts.CancelKey) + " 取消"; int width = TextRenderer.MeasureText(hint, Font).Width + 20;
                DrawBadge(g, hint, new Point(monitor.Left - virtualBounds.Left + (monitor.Width - width) / 2, monitor.Top - virtualBounds.Top + 28));
            }
        }
        /// <summary>
        /// The dark box adds 10 px on each side and 6 px above and below the text, which is why 20
        /// and 12 are added to the measured size.
        /// </summary>
        private void DrawBadge(Graphics g, string text, Point at)
        {
            Size size = TextRenderer.MeasureText(text, Font);
            using (Brush brush = new SolidBrush(Color.FromArgb(232, 35, 38, 42))) g.FillRectangle(brush, at.X, at.Y, size.Width + 20, size.Height + 12);
            TextRenderer.DrawText(g, text, Font, new Point(at.X + 10, at.Y + 6), Color.White, TextFormatFlags.NoPadding);
        }
        /// <summary>
        /// Handle order is top-left, top-centre, top-right, right-middle, bottom-right,
        /// bottom-centre, bottom-left, left-middle (indices 0–7). The resize code in OnMouseMove
        /// relies on this order. Each handle is a 6×6 square centred on its point.
        /// </summary>
        private List<Rectangle> Handles()
        {
            int left = selection.Left, right = selection.Right, top = selection.Top, bottom = selection.Bottom, centerX = left + selection.Width / 2, centerY = top + selection.Height / 2;
            Point[] points = { new Point(left, top), new Point(centerX, top), new Point(right, top), new Point(right, centerY), new Point(right, bottom), new Point(centerX, bottom), new Point(left, bottom), new Point(left, centerY) };
            return points.Select(p => new Rectangle(p.X - 3, p.Y - 3, 6, 6)).ToList();
        }
        /// <summary>
        /// Limits a point to 0..Width and 0..Height inclusive, so a drag can reach the far edge and
        /// select the full width.
        /// </summary>
        private Point Clamp(Point p) { return new Point(Math.Max(0, Math.Min(desktop.Width, p.X)), Math.Max(0, Math.Min(desktop.Height, p.Y))); }
        /// <summary>
        /// Takes bounds relative to the selection, shifts them to client coordinates and adds a 3
        /// px margin, trimmed to the client area.
        /// </summary>
        private void InvalidateMark(Rectangle local)
        {
            local.Offset(selection.Location);
            Invalidate(Rectangle.Intersect(Rectangle.Inflate(local, 3, 3), ClientRectangle));
        }
        /// <summary>
        /// Invalidates only the area affected by a selection change, falling back to a full repaint
        /// when either rectangle is empty. With no marks, the overlap of the old and new rectangles
        /// shows the same desktop pixels, so Xor skips it. With marks, they move with the
        /// selection, so the whole of both rectangles is repainted. Each rectangle also adds 10 px
        /// strips along its four edges for the frame and handles, plus a 170×32 area where the size
        /// badge is drawn.
        /// </summary>
        private void InvalidateSelection(Rectangle previous)
        {
            if (previous.IsEmpty || selection.IsEmpty) { Invalidate(); return; }
            using (var changes = new Region(previous))
            {
                if (marks.Count == 0) changes.Xor(selection); else changes.Union(selection);
                foreach (Rectangle rectangle in new[] { previous, selection })
                {
                    changes.Union(new Rectangle(rectangle.Left - 5, rectangle.Top - 5, rectangle.Width + 10, 10));
                    changes.Union(new Rectangle(rectangle.Left - 5, rectangle.Bottom - 5, rectangle.Width + 10, 10));
                    changes.Union(new Rectangle(rectangle.Left - 5, rectangle.Top - 5, 10, rectangle.Height + 10));
                    changes.Union(new Rectangle(rectangle.Right - 5, rectangle.Top - 5, 10, rectangle.Height + 10));
                    changes.Union(new Rectangle(rectangle.Left - 3, Math.Max(8, rectangle.Top - 32), 170, 32));
                }
                Invalidate(changes);
            }
        }
        /// <summary>
        /// Index is the count before the add, which is where the mark lands, so undo removes
        /// exactly that slot. A new edit clears the redo stack.
        /// </summary>
        private void AddMark(Mark mark)
        {
            history.Push(new AnnotationEdit { Mark = mark, Index = marks.Count, Added = true });
            marks.Add(mark); undone.Clear(); renderer.InvalidateAnnotations(); InvalidateMark(mark.VisualBounds);
        }
        /// <summary>
        /// Scans from the last mark so the topmost mark under the point is erased first, and it
        /// erases at most one mark per call. Hit tolerance is max(5, 2 × width): width 2 gives 5,
        /// width 7 gives 14.
        /// </summary>
        private void EraseAt(Point point)
        {
            for (int i = marks.Count - 1; i >= 0; i--)
                if (marks[i].HitTest(point, Math.Max(5, strokeWidth * 2)))
                {
                    Mark hit = marks[i];
                    history.Push(new AnnotationEdit { Mark = hit, Index = i, Added = false });
                    marks.RemoveAt(i); undone.Clear(); renderer.InvalidateAnnotations(); InvalidateMark(hit.VisualBounds);
                    return;
                }
        }
        /// <summary>
        /// Cases are checked in order: grabbing a handle, then pressing inside the selection, then
        /// anything else, which starts a new selection. Handles only work with the Move tool and no
        /// marks, because marks are stored relative to the selection and would not follow a resize.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Pending text is committed first so its mark is saved before current can be replaced.
            // The bars stay hidden while dragging.
            CommitText(); Focus(); anchor = Clamp(e.Location); Capture = true; toolbar.Visible = false; toolOptions.Visible = false;
            resizing = moving = erasing = false;
            if (!selection.IsEmpty && tool == DrawTool.Move && marks.Count == 0)
            {
                resizeHandle = Handles().FindIndex(r => Rectangle.Inflate(r, 5, 5).Contains(e.Location));
                if (resizeHandle >= 0) { resizing = true; beforeMove = selection; dragging = true; return; }
            }
            if (!selection.IsEmpty && selection.Contains(e.Location))
            {
                if (tool == DrawTool.Move) { moving = true; beforeMove = selection; dragging = true; return; }
                // Marks store points relative to the selection's top-left.
                Point local = new Point(anchor.X - selection.X, anchor.Y - selection.Y);
                // Text does not drag, so mouse capture is released at once and the toolbar comes
                // back.
                if (tool == DrawTool.Text) { BeginText(local); Capture = false; PlaceToolbar(); return; }
                if (tool == DrawTool.Eraser) { dragging = true; erasing = true; EraseAt(local); return; }
                // With width 4 the highlighter gets width 20. A and B both start at the click and
                // B follows the pointer.
                current = new Mark { Tool = tool, A = local, B = local, Color = color, Width = tool == DrawTool.Highlighter ? strokeWidth * 5 : strokeWidth };
                current.Points.Add(local); dragging = true; return;
            }
            // Pressing outside the selection throws away all marks and both history stacks before
            // starting a new selection.
            marks.Clear(); history.Clear(); undone.Clear(); renderer.InvalidateAnnotations();
            selectionStart = anchor; selection = Rectangle.Empty; dragging = true; Invalidate();
        }
        /// <summary>
        /// Updates whichever gesture mouse-down started. Selection changes are repainted through
        /// InvalidateSelection; mark changes through InvalidateMark.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging) return;
            Point p = Clamp(e.Location);
            Rectangle before = selection;
            if (erasing) { EraseAt(new Point(p.X - selection.X, p.Y - selection.Y)); return; }
            if (current != null)
            {
                // Pen and highlighter repaint only the newest segment, so their old bounds are not
                // needed.
                Rectangle previous = current.Tool == DrawTool.Pen || current.Tool == DrawTool.Highlighter ? Rectangle.Empty : current.VisualBounds;
                // Converts to selection-relative coordinates, clamped to 0..Width−1 and
                // 0..Height−1, so strokes stay inside the selection.
                p = new Point(Math.Max(0, Math.Min(selection.Width - 1, p.X - selection.X)), Math.Max(0, Math.Min(selection.Height - 1, p.Y - selection.Y)));
                current.B = p;
                if (current.Tool == DrawTool.Pen || current.Tool == DrawTool.Highlighter)
                {
                    Point lastPoint = current.Points[current.Points.Count - 1];
                    // Skips repeated points so a pointer that has not moved adds nothing to the
                    // stroke.
                    if (lastPoint == p) return;
                    current.Points.Add(p);
                    // The segment is enlarged by the stroke width plus 5 so thick or highlighter
                    // strokes are fully repainted.
                    Rectangle segment = Mark.Normalize(lastPoint, p); segment.Inflate((int)current.Width + 5, (int)current.Width + 5); InvalidateMark(segment);
                }
                else InvalidateMark(Rectangle.Union(previous, current.VisualBounds));
            }
            else if (moving)
            {
                // Adds the pointer's offset to the starting position and keeps the whole selection
                // on the desktop. On a 1920 px desktop, a 400 px selection at x 1500 dragged +100
                // would reach 1600 and is held at 1520.
                int left = Math.Max(0, Math.Min(desktop.Width - selection.Width, beforeMove.X + p.X - anchor.X)), top = Math.Max(0, Math.Min(desktop.Height - selection.Height, beforeMove.Y + p.Y - anchor.Y));
                selection.Location = new Point(left, top);
            }
            else if (resizing)
            {
                // The opposite edges keep their starting values. Normalize lets a dragged edge
                // cross the opposite edge, flipping the rectangle instead of making it negative.
                int left = beforeMove.Left, top = beforeMove.Top, right = beforeMove.Right, bottom = beforeMove.Bottom;
                if (resizeHandle == 0 || resizeHandle == 6 || resizeHandle == 7) left = p.X;
                if (resizeHandle == 0 || resizeHandle == 1 || resizeHandle == 2) top = p.Y;
                if (resizeHandle == 2 || resizeHandle == 3 || resizeHandle == 4) right = p.X;
                if (resizeHandle == 4 || resizeHandle == 5 || resizeHandle == 6) bottom = p.Y;
                selection = Mark.Normalize(new Point(left, top), new Point(right, bottom));
            }
            else selection = Mark.Normalize(selectionStart, p);
            if (before != selection) InvalidateSelection(before);
        }
        /// <summary>
        /// Replays the last move so the release point counts, then commits any shape being drawn. A
        /// selection under 2 px in either direction is dropped. Otherwise it is copied at once in
        /// auto-copy mode, or the toolbar is shown.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left || !dragging) return;
            OnMouseMove(e); dragging = false; erasing = false; Capture = false;
            if (current != null) { Mark mark = current; current = null; AddMark(mark); }
            if (selection.Width < 2 || selection.Height < 2) selection = Rectangle.Empty;
            if (!selection.IsEmpty)
            {
                if (autoCopy) CopySelection();
                else PlaceToolbar();
            }
            if (selection.IsEmpty) Invalidate();
        }
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Double-clicking inside the selection with the Move tool finishes with Copy.
            // The second press has already started a move, so it is ended first.
            if (e.Button == MouseButtons.Left && tool == DrawTool.Move && selection.Contains(e.Location)) { dragging = false; Capture = false; CopySelection(); }
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // The first right-click leaves a drawing tool; a right-click while already on Move
            // closes the overlay.
            if (e.Button == MouseButtons.Right)
            {
                if (tool != DrawTool.Move) { CommitText(); SetTool(DrawTool.Move); }
                else Close();
            }
        }
        /// <summary>
        /// Places the toolbar on the working area of the monitor under the selection's top-left,
        /// converted to client coordinates. It goes below the selection, right-aligned with it.
        /// When there is no room below it goes above, and when neither fits it sits inside the
        /// selection's bottom edge. Example: selection right at 500, toolbar 400 wide, monitor
        /// 0..1920 gives x = max(8, min(100, 1512)) = 100.
        /// </summary>
        private void PlaceToolbar()
        {
            if (selection.IsEmpty) return;
            Rectangle monitor = Screen.FromPoint(new Point(selection.X + virtualBounds.X, selection.Y + virtualBounds.Y)).WorkingArea;
            monitor.Offset(-virtualBounds.X, -virtualBounds.Y);
            int available = Math.Max(300, monitor.Width - 16);
            toolbar.MaximumSize = new Size(available, 0);
            // Wraps onto more rows only when one row is wider than the space available, which is
            // never less than 300 px.
            toolbar.WrapContents = toolbar.PreferredSize.Width > available;
            // Layout must run before Width and Height are read so they reflect any wrapping.
            toolbar.Visible = true; toolbar.PerformLayout();
            bool drawing = tool != DrawTool.Move && tool != DrawTool.Eraser;
            // The options bar sits 2 px under the toolbar, so its height counts when deciding
            // whether the pair fits.
            int height = toolbar.Height + (drawing ? toolOptions.Height + 2 : 0);
            int x = Math.Max(monitor.Left + 8, Math.Min(selection.Right - toolbar.Width, monitor.Right - toolbar.Width - 8));
            int y = selection.Bottom + 12; if (y + height > monitor.Bottom - 8) y = selection.Top - height - 12;
            if (y < monitor.Top + 8) y = Math.Min(monitor.Bottom - height - 8, selection.Bottom - height - 8);
            toolbar.Location = new Point(x, Math.Max(monitor.Top + 8, y)); toolbar.BringToFront();
            toolOptions.Visible = drawing; toolOptions.Location = new Point(toolbar.Left, toolbar.Bottom + 2); toolOptions.BringToFront();
        }
        /// <summary>
        /// current holds the text mark while the user types. The box appears at the click point;
        /// its width is the room to the selection's right edge, kept between 80 and 300. Enter
        /// commits instead of inserting a newline.
        /// </summary>
        private void BeginText(Point point)
        {
            current = new Mark { Tool = DrawTool.Text, A = point, Color = color };
            textEntry = new TextBox { Location = new Point(selection.X + point.X, selection.Y + point.Y), Width = Math.Max(80, Math.Min(300, selection.Width - point.X)), Font = new Font("Microsoft YaHei UI", 14), AccessibleName = "标注文字" };
            textEntry.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Return) { CommitText(); e.SuppressKeyPress = true; } };
            Controls.Add(textEntry); textEntry.BringToFront(); textEntry.Focus();
        }
        /// <summary>
        /// Does nothing when no text box is open, so callers can call it unconditionally. Blank or
        /// whitespace text is discarded without a history entry. current is always cleared.
        /// </summary>
        private void CommitText()
        {
            if (textEntry == null) return;
            string text = textEntry.Text;
            Controls.Remove(textEntry); textEntry.Dispose(); textEntry.Font.Dispose(); textEntry = null;
            if (current != null && !string.IsNullOrWhiteSpace(text)) { current.Text = text; AddMark(current); }
            current = null; Focus();
        }
        /// <summary>
        /// Pops the last edit and reverses it at its stored index. Edits are undone newest first,
        /// so the list is back in the state it had right after that edit and the index is still
        /// valid. Pending text is committed first, so it becomes its own undoable edit.
        /// </summary>
        private void Undo()
        {
            CommitText(); if (history.Count == 0) return;
            AnnotationEdit edit = history.Pop();
            if (edit.Added) marks.RemoveAt(edit.Index); else marks.Insert(edit.Index, edit.Mark);
            undone.Push(edit); renderer.InvalidateAnnotations(); InvalidateMark(edit.Mark.VisualBounds);
        }
        /// <summary>
        /// Replays an undone edit forward and pushes it back on the undo stack.
        /// </summary>
        private void Redo()
        {
            if (undone.Count == 0) return;
            AnnotationEdit edit = undone.Pop();
            if (edit.Added) marks.Insert(edit.Index, edit.Mark); else marks.RemoveAt(edit.Index);
            history.Push(edit); renderer.InvalidateAnnotations(); InvalidateMark(edit.Mark.VisualBounds);
        }
        public Bitmap RenderSelection() { return renderer.Export(selection, marks); }

        public void CopySelection() { Finish(CaptureAction.Copy); }
        public void PinSelection() { Finish(CaptureAction.Pin); }
        /// <summary>
        /// completing blocks re-entry while the callback runs. Finishing is refused mid-drag or
        /// with a selection under 2 px. The rendered bitmap is disposed as soon as the callback
        /// returns, so the callback must copy anything it keeps. The form closes only on success;
        /// after an error is shown the overlay stays open.
        /// </summary>
        private void Finish(CaptureAction action)
        {
            if (completing || dragging || selection.Width < 2 || selection.Height < 2) return;
            completing = true;
            try
            {
                CommitText(); using (Bitmap result = RenderSelection()) complete(result, action); Close();
            }
            catch (Exception ex) { Program.ShowError(ex); }
            finally { completing = false; }
        }
        /// <summary>
        /// While the text box has focus, keys go through the normal path so typing is not taken as
        /// shortcuts. keyData includes modifier flags and is compared as a whole with each
        /// configured key; the first match in this order wins.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (textEntry != null && textEntry.Focused) return base.ProcessCmdKey(ref msg, keyData);
            if ((int)keyData == shortcuts.CancelKey) { Close(); return true; }
            if ((int)keyData == shortcuts.CopyKey) { CopySelection(); return true; }
            if ((int)keyData == shortcuts.SaveKey) { Finish(CaptureAction.Save); return true; }
            if ((int)keyData == shortcuts.PinKey) { PinSelection(); return true; }
            if ((int)keyData == shortcuts.UndoKey) { Undo(); return true; }
            if ((int)keyData == shortcuts.RedoKey) { Redo(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
