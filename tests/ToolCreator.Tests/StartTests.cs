using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Mono's Windows Forms and its drawing library are not safe for forms made on several threads at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ToolCreator.Tests {
    public class StartTests {
        [Theory]
        [InlineData("-install", "Creating Toolbox icons...")]
        [InlineData("-uninstall", "Removing Toolbox icons...")]
        public void WindowShowsHeadingAndClosesWhenWorkerEnds(string arg, string heading) {
            // The same steps as Program.Main, on a thread of their own so that a window that never
            // closes fails the test instead of hanging it.
            string shown = null;
            ToolCreatorForm form = null;
            System.Threading.Thread ui = new System.Threading.Thread(() => {
                form = new ToolCreatorForm();
                form.arg = arg;
                form.start();
                shown = form.Controls.Find("label1", true)[0].Text;
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();

            Assert.True(ui.Join(TimeSpan.FromSeconds(60)), "the window did not close by itself");
            Assert.Equal(heading, shown);
            Assert.True(form.IsDisposed);
        }
    }
}
