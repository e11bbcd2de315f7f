namespace EmberPlusBrowser
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Media.Animation;

    /// <summary>
    /// App
    /// </summary>
    public class App : Application {
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }
        
        /// <summary>
        /// Main
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main() {
            EmberPlusBrowser.App app = new EmberPlusBrowser.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
