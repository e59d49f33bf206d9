using System;
using System.Windows;
using System.Windows.Input;

namespace teltaRa
{
    /// <summary>
    /// Interaction logic for Encrytp.xaml: encrypts a .hex or .bin file into .credo or .credob.
    /// </summary>
    public partial class Encrytp : Window
    {
        public Encrytp()
        {
            InitializeComponent();
        }

        private void Button_ChooseFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".hex";
            dlg.Filter = "Firmware (*.hex; *.bin)|*.hex;*.bin";
            if (dlg.ShowDialog() == true)
            {
                textBox_FileName.Text = dlg.FileName;
            }
        }

        private void ButtonEncrypt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string output = new ClassAES(textBox_Key.Text, textBox_FileName.Text).DoEncryption();
                MessageBox.Show("Encrypted to " + output, "Encrypt", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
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
