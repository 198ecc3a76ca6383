/*
 * Shows one prompt at a time. Show stores which prompt is active, makes the control visible and
 * fills its title and text for that id. Every button in ButtonsPanel sends its clicks to one
 * handler, which acts according to the stored id. Hide collapses the control and clears the effect
 * on the main page's MasterGrid.
 */
namespace DarkQuestSilverlight
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public partial class MessageBox : UserControl
    {
        /// <summary>
        /// Set by Show and read on each click, so the shared handler knows which prompt's buttons
        /// were pressed.
        /// </summary>
        private MessageBoxId Id;

        public MessageBox()
        {
            this.InitializeComponent();
            PresentatorFunctions.RegisterForUnderlineMouse(this.ButtonsPanel);
            // Only children present after InitializeComponent get the click handler; buttons added
            // later are not wired.
            for (int i = 0; i < this.ButtonsPanel.Children.Count; i++)
            {
                this.ButtonsPanel.Children[i].MouseLeftButtonUp += new MouseButtonEventHandler(this.MessageBox_MouseLeftButtonUp);
            }
        }

        private void MessageBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            switch (this.Id)
            {
                case MessageBoxId.ConfirmExitWindows:
                    // For ConfirmExitWindows, any button other than Button1 closes the box, while
                    // a click on Button1 does nothing here.
                    if (sender != this.Button1)
                    {
                        this.Hide();
                    }
                    break;
            }
        }

        public void Hide()
        {
            base.Visibility = Visibility.Collapsed;
            App.Singleton.MainPage.MasterGrid.Effect = null;
        }

        public void Show(MessageBoxId id)
        {
            this.Id = id;
            base.Visibility = Visibility.Visible;
            // Any other id leaves the title and text from the previous prompt.
            switch (id)
            {
                case MessageBoxId.ConfirmExitWindows:
                    this.TitleText.Text = "Exit to Windows";
                    this.InfoText.Text = "Are you sure you want to exit to windows?";
                    break;
            }
        }
    }
}
