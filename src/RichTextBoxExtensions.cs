using System.Drawing;
using System.Windows.Forms;

namespace invalidDBFixer
{
    public static class RichTextBoxExtensions
    {
        //append text at the end of the box in the colour and font size (points) given, on the box's own thread
        public static void AppendText(this RichTextBox box, string text, Color color, int size)
        {
            if (box.InvokeRequired)
            {
                box.Invoke((MethodInvoker)delegate { box.AppendText(text, color, size); });
                return;
            }
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.SelectionColor = color;
            box.SelectionFont = new Font(box.Font.FontFamily, size);
            box.AppendText(text);
        }
    }
}
