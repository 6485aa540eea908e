/*
 * Shows a modal Windows Forms window with a label, a prefilled text box and an Ok button, and
 * returns the text box contents once the window closes.
 */
using System.Windows.Forms;

namespace _RENDAVAN
{
    public static class Prompt
    {
        public static string ShowDialog(string text, string caption, string defaultText)
        {
            Form prompt = new Form()
            {
                Width = 500,
                Height = 150,
                Text = caption
            };
            Label textLabel = new Label() { Left = 50, Top = 20, Text = text };
            TextBox textBox = new TextBox() { Text = defaultText, Left = 50, Top = 50, Width = 400 };
            Button confirmation = new Button() { Text = "Ok", Left = 350, Width = 100, Top = 70 };
            confirmation.Click += (sender, e) => { prompt.Close(); };
            prompt.Controls.Add(confirmation);
            prompt.Controls.Add(textLabel);
            prompt.Controls.Add(textBox);
            // This blocks until the form closes, whether by Ok or the close box; either way the
            // text is returned.
            prompt.ShowDialog();
            string answer = textBox.Text;
            prompt.Dispose();
            return answer;
        }
    }
}
