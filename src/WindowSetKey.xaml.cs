using System.IO;
using System.Windows;
using System.Windows.Input;

namespace teltaRa
{
    /// <summary>
    /// Interaction logic for WindowSetKey.xaml: saves the remembered key that the programming
    /// dialog reads back into its boxes.
    /// </summary>
    public partial class WindowSetKey : Window
    {
        public WindowSetKey()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Writes bod.scc in the one "p1:p2:p3:p4" line that AddNewProgrammer reads.
        /// </summary>
        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            StreamWriter sw = new StreamWriter("bod.scc");
            sw.WriteLine(textBlock_Key1.Text + ":" + textBlock_Key2.Text + ":" + textBlock_Key3.Text + ":" + textBlock_Key4.Text);
            sw.Close();
            Close();
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
