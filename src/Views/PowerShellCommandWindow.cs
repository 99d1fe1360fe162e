using System.Windows.Media;

namespace WinBins.Views
{
    /// <summary>
    /// Asks for the command a new PowerShell tile runs; the caller stores it as "ps:" + command.
    /// </summary>
    public class PowerShellCommandWindow : RenameDialogWindow
    {
        public PowerShellCommandWindow()
            : base("PowerShell Command", "Enter the command this tile runs, for example Get-Process | Out-GridView:")
        {
            // A console face keeps pipes, quotes and brackets easy to tell apart.
            InputBox.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        }

        /// <summary>The command without surrounding blanks, as the launcher trims it too.</summary>
        public string ResultCommand => ResultText.Trim();
    }
}
