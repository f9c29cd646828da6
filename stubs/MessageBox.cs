// Stand-in for System.Windows.Forms.MessageBox: net10.0 has no Windows Forms. Only what
// UpdateService calls; the message goes to standard error.
namespace System.Windows.Forms;

public enum MessageBoxButtons
{
    OK
}

public enum MessageBoxIcon
{
    Error
}

public static class MessageBox
{
    public static void Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        Console.Error.WriteLine($"{caption}: {text}");
    }
}
