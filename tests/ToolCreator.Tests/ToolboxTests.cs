/*
 * Runs the form's private toolbox methods by reflection against fakes of the EnvDTE toolbox
 * interfaces. Call looks up a non-public instance method by name and invokes it on the test's
 * form. FakeTabs holds FakeTab objects; each FakeTab owns a FakeItems list, and each FakeItem
 * deletes itself from that list. Both collections index from 1, and members the tests do not need
 * throw NotSupportedException, so any unexpected use by the form fails the test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EnvDTE;
using Xunit;

namespace ToolCreator.Tests {
    /// <summary>
    /// The toolbox steps of ExecuteInstall and ExecuteUninstall, run through the form against
    /// in-memory toolbox objects, since Visual Studio cannot be reached here.
    /// </summary>
    public class ToolboxTests {
        /// <summary>
        /// Each test gets a form of its own, since xUnit builds a new instance of the class per
        /// test case; the failure test reads this form's notifyText field afterwards.
        /// </summary>
        private readonly ToolCreatorForm form = new ToolCreatorForm();

        /// <summary>
        /// Finds the method among non-public instance methods by name alone and passes it exactly
        /// one argument.
        /// </summary>
        private object Call(string method, object argument) {
            try {
                return typeof(ToolCreatorForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { argument });
            } catch (TargetInvocationException e) {
                // Rethrowing the inner exception lets a failure inside the form's method reach the
                // test as itself instead of wrapped in TargetInvocationException.
                throw e.InnerException;
            }
        }

        /// <summary>
        /// With "SmartLayouts" present the count stays at 2 and that tab is reused. With only
        /// "smartlayouts" a third tab is appended, so the name match is case-sensitive.
        /// </summary>
        [Theory]
        [InlineData("SmartLayouts", false)]
        [InlineData("smartlayouts", true)]
        public void GetOrCreateTabReusesOnlyTheExactName(string existing, bool added) {
            FakeTabs tabs = new FakeTabs("Data", existing);

            ToolBoxTab tab = (ToolBoxTab)Call("GetOrCreateTab", tabs);

            Assert.Equal("SmartLayouts", tab.Name);
            // In both cases the returned tab is the last in the list: either the existing tab at
            // index 1 or the tab just appended at index 2.
            Assert.Same(tabs.List.Last(), tab);
            Assert.Equal(added ? 3 : 2, tabs.Count);
        }

        [Fact]
        public void DeleteTabItemsKeepsOnlyTheFirstItem() {
            FakeTab tab = new FakeTab("SmartLayouts");
            foreach (string name in new[] { "Pointer", "A", "B", "C" }) {
                tab.Items.Add(name, "", vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);
            }

            // Of the four items only "Pointer", the first, is left afterwards.
            Call("DeleteTabItems", tab);

            Assert.Equal(new[] { "Pointer" }, tab.Items.List.Select(i => i.Name));
        }

        [Fact]
        public void AddComponentsAddsTheFiveTypesInOrderFromSmartLayoutDll() {
            FakeTab tab = new FakeTab("SmartLayouts");

            Call("AddComponents", tab);

            // The item data must name the file of the assembly that defines the layout types, and
            // that file must exist on disk.
            string path = typeof(SmartComponents.SmartLayout.SHLayoutControl).Assembly.Location;
            Assert.Equal("SmartLayout.dll", Path.GetFileName(path));
            Assert.True(File.Exists(path));
            string[] names = { "SHLayoutControl", "SVLayoutControl", "SGridLayoutControl", "SHorizontalSpacer", "SVerticalSpacer" };
            Assert.Equal(names, tab.Items.List.Select(i => i.Name));
            // For example, "SmartComponents.SmartLayout.SHLayoutControl, " followed by that full
            // path.
            Assert.Equal(names.Select(n => "SmartComponents.SmartLayout." + n + ", " + path), tab.Items.List.Select(i => i.Data));
            Assert.All(tab.Items.List, i => Assert.Equal(vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent, i.Format));
        }

        [Fact]
        public void AddComponentsReportsAFailedAddAndAddsTheRest() {
            FakeTab tab = new FakeTab("SmartLayouts");
            // Adding either of these names throws, so two of the five adds fail.
            tab.Items.Failing = new[] { "SGridLayoutControl", "SVerticalSpacer" };

            Call("AddComponents", tab);

            Assert.Equal(new[] { "SHLayoutControl", "SVLayoutControl", "SHorizontalSpacer" }, tab.Items.List.Select(i => i.Name));
            // Only the later failure is expected in notifyText, as "Error creating <name>:
            // <message>", so each failure replaces the text left by the one before.
            Assert.Equal("Error creating SVerticalSpacer: Add failed",
                typeof(ToolCreatorForm).GetField("notifyText", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
        }

        private class FakeTabs : ToolBoxTabs {
            public readonly List<ToolBoxTab> List = new List<ToolBoxTab>();

            public FakeTabs(params string[] names) {
                foreach (string name in names) {
                    Add(name);
                }
            }

            public ToolBoxTab Add(string Name) {
                FakeTab tab = new FakeTab(Name);
                List.Add(tab);
                return tab;
            }

            public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
            /// <summary>
            /// Index 1 maps to List[0]. A non-int index, such as a tab name, fails the cast.
            /// </summary>
            public ToolBoxTab Item(object index) { return List[(int)index - 1]; }
            public int Count { get { return List.Count; } }
            /// <summary>
            /// Throws so that any use of it by the form stops the test.
            /// </summary>
            public DTE DTE { get { throw new NotSupportedException(); } }
            public ToolBox Parent { get { throw new NotSupportedException(); } }
        }

        private class FakeTab : ToolBoxTab {
            public readonly FakeItems Items = new FakeItems();

            public FakeTab(string name) { Name = name; }

            public string Name { get; set; }
            public ToolBoxItems ToolBoxItems { get { return Items; } }
            public void Activate() { }
            public void Delete() { throw new NotSupportedException(); }
            public ToolBoxTabs Collection { get { throw new NotSupportedException(); } }
            public DTE DTE { get { throw new NotSupportedException(); } }
            public bool ListView { get; set; }
        }

        private class FakeItems : ToolBoxItems {
            public readonly List<FakeItem> List = new List<FakeItem>();
            /// <summary>
            /// Empty by default, so every Add succeeds unless a test lists names here.
            /// </summary>
            public string[] Failing = new string[0];

            public ToolBoxItem Add(string Name, object Data, vsToolBoxItemFormat Format) {
                if (Failing.Contains(Name)) {
                    throw new InvalidOperationException("Add failed");
                }
                FakeItem item = new FakeItem { Name = Name, Data = Data, Format = Format, Owner = this };
                List.Add(item);
                return item;
            }

            public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
            public ToolBoxItem Item(object index) { return List[(int)index - 1]; }
            public int Count { get { return List.Count; } }
            public DTE DTE { get { throw new NotSupportedException(); } }
            public ToolBoxTab Parent { get { throw new NotSupportedException(); } }
            public ToolBoxItem SelectedItem { get { throw new NotSupportedException(); } }
        }

        private class FakeItem : ToolBoxItem {
            public object Data;
            public vsToolBoxItemFormat Format;
            public FakeItems Owner;

            public string Name { get; set; }
            /// <summary>
            /// Removes the item from its owner's list, which is how the delete test observes what
            /// DeleteTabItems removed.
            /// </summary>
            public void Delete() { Owner.List.Remove(this); }
            public void Select() { }
            public ToolBoxItems Collection { get { return Owner; } }
            public DTE DTE { get { throw new NotSupportedException(); } }
        }
    }
}
