using System;
using System.Windows.Forms;

namespace ToolCreator {
    static class Program {
        /// <summary>
        /// The first argument is "-install" or "-uninstall"; the window closes once the worker ends.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            ToolCreatorForm form = new ToolCreatorForm();
            form.arg = args.Length > 0 ? args[0] : null;
            form.start();
            Application.Run(form);
        }
    }
}
