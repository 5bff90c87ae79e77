// Stand-in for the SmartComponents.SmartLayout controls library, which no registry serves: only
// what ToolCreatorForm uses. SHLayoutControl and SVLayoutControl lay their children out for real;
// SGridLayoutControl and the two spacers are plain controls that the form adds to the toolbox.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SmartComponents.SmartLayout {
    public static class SSizePolicy {
        public enum Policy { ShrinkOrNothing, Normal }
    }

    /// <summary>
    /// Lines its children up along one axis, in Controls order. Along it, each child starts from
    /// its size hint, a ShrinkOrNothing child never grows past it, and the room left goes to the
    /// Normal children by stretch (evenly where all are 0). Across it, a Normal child fills the
    /// control and a ShrinkOrNothing one keeps its hint, centred.
    /// </summary>
    public abstract class SBoxLayoutControl : Control, ISupportInitialize {
        // Index 0 is the horizontal axis and 1 the vertical one.
        private class Item {
            public SSizePolicy.Policy[] Policy = new SSizePolicy.Policy[2];
            public int[] Stretch = new int[2];
            public int[] Hint = new int[2];
        }

        private readonly int axis;
        private readonly Dictionary<Control, Item> items = new Dictionary<Control, Item>();

        protected SBoxLayoutControl(int axis) {
            this.axis = axis;
        }

        private Item Get(Control control) {
            Item item;
            if (!items.TryGetValue(control, out item)) {
                items[control] = item = new Item();
            }
            return item;
        }

        public void SetHorizontalSizePolicy(Control control, SSizePolicy.Policy policy) { Get(control).Policy[0] = policy; }
        public void SetVerticalSizePolicy(Control control, SSizePolicy.Policy policy) { Get(control).Policy[1] = policy; }
        public void SetHorizontalStretch(Control control, int stretch) { Get(control).Stretch[0] = stretch; }
        public void SetVerticalStretch(Control control, int stretch) { Get(control).Stretch[1] = stretch; }
        public void SetSizeHint(Control control, Size hint) { Get(control).Hint = new int[] { hint.Width, hint.Height }; }

        // Nothing to defer: the layout is worked out in OnLayout.
        public void BeginInit() { }
        public void EndInit() { }

        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            Rectangle area = DisplayRectangle;
            int across = axis == 0 ? area.Height : area.Width;
            int room = axis == 0 ? area.Width : area.Height;
            int stretch = 0, normals = 0;
            foreach (Control control in Controls) {
                Item item = Get(control);
                room -= item.Hint[axis];
                if (item.Policy[axis] == SSizePolicy.Policy.Normal) {
                    stretch += item.Stretch[axis];
                    normals++;
                }
            }
            int position = 0;
            foreach (Control control in Controls) {
                Item item = Get(control);
                int length = item.Hint[axis];
                if (item.Policy[axis] == SSizePolicy.Policy.Normal) {
                    length = Math.Max(0, length + (stretch > 0 ? room * item.Stretch[axis] / stretch : room / normals));
                }
                int width = across, offset = 0;
                if (item.Policy[1 - axis] == SSizePolicy.Policy.ShrinkOrNothing) {
                    width = Math.Min(across, item.Hint[1 - axis]);
                    offset = (across - width) / 2;
                }
                control.Bounds = axis == 0 ? new Rectangle(area.X + position, area.Y + offset, length, width)
                                           : new Rectangle(area.X + offset, area.Y + position, width, length);
                position += length;
            }
        }
    }

    /// <summary>Lines its children up from left to right.</summary>
    public class SHLayoutControl : SBoxLayoutControl {
        public SHLayoutControl() : base(0) { }
    }

    /// <summary>Lines its children up from top to bottom.</summary>
    public class SVLayoutControl : SBoxLayoutControl {
        public SVLayoutControl() : base(1) { }
    }

    public class SGridLayoutControl : Control { }

    public class SHorizontalSpacer : Control { }

    public class SVerticalSpacer : Control { }
}
