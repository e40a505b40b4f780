// Stand-in for the DevExpress tree list (outside code that is not served): a small WinForms control
// with only the members TestComplete5.VSI calls. It shows a header of column captions and every node,
// indented by level, with its state image (asked for through GetStateImage) and its column texts; it
// tells a click on a state image from other clicks and keeps the focused node (the first node
// appended, until another is clicked).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;

namespace DevExpress.XtraTreeList
{
    public enum HitInfoType { None, Column, StateImage, Cell }

    public class TreeListHitInfo
    {
        internal TreeListHitInfo(HitInfoType type, TreeListNode node)
        {
            HitInfoType = type;
            Node = node;
        }

        public HitInfoType HitInfoType { get; private set; }
        public TreeListNode Node { get; private set; }
    }

    public class GetStateImageEventArgs : EventArgs
    {
        public GetStateImageEventArgs(TreeListNode node)
        {
            Node = node;
            NodeImageIndex = -1;
        }

        public TreeListNode Node { get; private set; }
        public int NodeImageIndex { get; set; }
    }

    public delegate void GetStateImageEventHandler(object sender, GetStateImageEventArgs e);

    public class TreeList : Control, ISupportInitialize
    {
        internal const int RowHeight = 18, Indent = 16, ImageSize = 16;
        private readonly List<TreeListColumn> columns = new List<TreeListColumn>();
        private readonly TreeListNodes nodes;
        private int nextId;
        private int updates;

        public TreeList()
        {
            nodes = new TreeListNodes(this);
            SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = SystemColors.Window;
        }

        public event GetStateImageEventHandler GetStateImage;

        public TreeListNodes Nodes { get { return nodes; } }
        /// <summary>
        /// This stub hands out a new ColumnCollection on each call, where DevExpress returns one
        /// lasting collection; AddRange still reaches the same list.
        /// </summary>
        public ColumnCollection Columns { get { return new ColumnCollection(this); } }
        public ImageList StateImageList { get; set; }
        public TreeListNode FocusedNode { get; set; }

        public class ColumnCollection
        {
            private readonly TreeList owner;
            internal ColumnCollection(TreeList owner) { this.owner = owner; }
            public void AddRange(TreeListColumn[] range) { owner.columns.AddRange(range); owner.Invalidate(); }
        }

        /// <summary>
        /// BeginInit and EndInit do nothing in this stub, while the real TreeList defers its layout
        /// between them.
        /// </summary>
        public void BeginInit() { }
        public void EndInit() { }
        public void BeginUpdate() { updates++; }
        public void EndUpdate() { if (--updates == 0) Invalidate(); }
        public void BeginUnboundLoad() { BeginUpdate(); }
        public void EndUnboundLoad() { EndUpdate(); }

        // parentNodeId -1 appends at the root.
        public TreeListNode AppendNode(object nodeData, int parentNodeId)
        {
            TreeListNode parent = parentNodeId < 0 ? null : Find(nodes, parentNodeId);
            TreeListNode node = new TreeListNode(nextId++, this, parent == null ? 0 : parent.Level + 1);
            (parent == null ? nodes : parent.Nodes).Add(node);
            if (FocusedNode == null) FocusedNode = node;
            Invalidate();
            return node;
        }

        internal void Cleared() { nextId = 0; FocusedNode = null; Invalidate(); }

        static TreeListNode Find(TreeListNodes list, int id)
        {
            foreach (TreeListNode node in list)
            {
                if (node.Id == id) return node;
                TreeListNode found = Find(node.Nodes, id);
                if (found != null) return found;
            }
            return null;
        }

        // Nodes in the order they are shown: each node, then its children.
        List<TreeListNode> Rows()
        {
            List<TreeListNode> rows = new List<TreeListNode>();
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(nodes.GetEnumerator());
            while (stack.Count > 0)
            {
                if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                TreeListNode node = (TreeListNode)stack.Peek().Current;
                rows.Add(node);
                stack.Push(node.Nodes.GetEnumerator());
            }
            return rows;
        }

        static Rectangle StateImageBounds(TreeListNode node, int row)
        {
            return new Rectangle(2 + node.Level * Indent, RowHeight * (row + 1) + 1, ImageSize, ImageSize);
        }

        public TreeListHitInfo GetHitInfo(Point point)
        {
            if (point.Y < RowHeight) return new TreeListHitInfo(HitInfoType.Column, null);
            List<TreeListNode> rows = Rows();
            int row = point.Y / RowHeight - 1;
            if (row >= rows.Count) return new TreeListHitInfo(HitInfoType.None, null);
            TreeListNode node = rows[row];
            return new TreeListHitInfo(StateImageBounds(node, row).Contains(point) ? HitInfoType.StateImage : HitInfoType.Cell, node);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            TreeListHitInfo hit = GetHitInfo(e.Location);
            if (hit.Node != null)
            {
                FocusedNode = hit.Node;
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Here only Space is taken as an input key and no key moves FocusedNode, whereas the
            // real TreeList moves focus with the arrow keys.
            return keyData == Keys.Space || base.IsInputKey(keyData);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (updates > 0) return;
            Graphics g = e.Graphics;
            int width = columns.Count == 0 ? Width : Width / columns.Count;
            g.FillRectangle(SystemBrushes.Control, 0, 0, Width, RowHeight);
            // Columns are drawn in the order added, all the same width, and VisibleIndex and
            // Options are ignored, unlike DevExpress, which orders columns by VisibleIndex and
            // hides those below 0.
            for (int c = 0; c < columns.Count; c++)
                g.DrawString(columns[c].Caption, Font, SystemBrushes.ControlText, c * width + 2, 2);
            List<TreeListNode> rows = Rows();
            for (int row = 0; row < rows.Count; row++)
            {
                TreeListNode node = rows[row];
                Rectangle image = StateImageBounds(node, row);
                if (node == FocusedNode)
                    g.FillRectangle(SystemBrushes.Highlight, 0, image.Top - 1, Width, RowHeight);
                GetStateImageEventArgs args = new GetStateImageEventArgs(node);
                if (GetStateImage != null) GetStateImage(this, args);
                if (StateImageList != null && args.NodeImageIndex >= 0 && args.NodeImageIndex < StateImageList.Images.Count)
                    g.DrawImage(StateImageList.Images[args.NodeImageIndex], image);
                Brush text = node == FocusedNode ? SystemBrushes.HighlightText : SystemBrushes.WindowText;
                for (int c = 0; c < columns.Count; c++)
                {
                    int x = c == 0 ? image.Right + 4 : c * width + 2;
                    g.DrawString(Convert.ToString(node.GetValue(columns[c])), Font, text, x, image.Top + 1);
                }
            }
        }
    }
}

namespace DevExpress.XtraTreeList.Columns
{
    [Flags]
    public enum ColumnOptions { CanMoved = 1, CanSorted = 2, CanFocused = 4 }

    public class TreeListColumn
    {
        public string Caption { get; set; }
        public string FieldName { get; set; }
        public string Name { get; set; }
        public ColumnOptions Options { get; set; }
        public int VisibleIndex { get; set; }
    }
}

namespace DevExpress.XtraTreeList.Nodes
{
    public class TreeListNodes : IEnumerable
    {
        private readonly List<TreeListNode> items = new List<TreeListNode>();
        private readonly TreeList owner;

        internal TreeListNodes(TreeList owner) { this.owner = owner; }

        public int Count { get { return items.Count; } }
        public TreeListNode this[int index] { get { return items[index]; } }
        public void Clear() { items.Clear(); if (this == owner.Nodes) owner.Cleared(); }
        internal void Add(TreeListNode node) { items.Add(node); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class TreeListNode
    {
        private readonly Dictionary<TreeListColumn, object> values = new Dictionary<TreeListColumn, object>();
        private readonly TreeListNodes nodes;

        internal TreeListNode(int id, TreeList owner, int level)
        {
            Id = id;
            Level = level;
            nodes = new TreeListNodes(owner);
        }

        public int Id { get; private set; }
        public int Level { get; private set; }
        public TreeListNodes Nodes { get { return nodes; } }
        public object Tag { get; set; }

        public void SetValue(TreeListColumn column, object value) { values[column] = value; }

        public object GetValue(TreeListColumn column)
        {
            object value;
            return values.TryGetValue(column, out value) ? value : null;
        }
    }
}
