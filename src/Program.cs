namespace TelraRo
{
    using System;
    using System.Windows.Forms;
    using QuadaRoAgentServer;
    using TalsaNia;

    static class Program
    {
        public static OperationsManager manager;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            manager = new OperationsManager();
            MainForm mainForm = new MainForm();
            // MainForm's own Load handler runs first and wires its events, so the manager starts
            // after them.
            mainForm.Load += delegate { manager.Start(); };
            Application.Run(mainForm);
        }
    }
}
