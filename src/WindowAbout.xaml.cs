using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace teltaRa
{
    /// <summary>
    /// Interaction logic for WindowAbout.xaml: the program's name and assembly version.
    /// </summary>
    public partial class WindowAbout : Window
    {
        public WindowAbout()
        {
            InitializeComponent();
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            textBlock_Name.Text = name.Name;
            textBlock_Version.Text = "Version " + name.Version.ToString();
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
