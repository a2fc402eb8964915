// Stand-in for the IDE host framework: the message service of the UI mode (message boxes).
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Core.Messages
{
    class MessageBoxMessageService : IMessageServiceWithKeys
    {
        static void Show(string stMessage, object[] args, MessageBoxIcon icon) =>
            MessageBox.Show(ConsoleMessageService.Format(stMessage, args), "ELREVIA", MessageBoxButtons.OK, icon);

        public void Error(string stMessage, string stKey, params object[] args) => Show(stMessage, args, MessageBoxIcon.Error);

        public void Warning(string stMessage, string stKey, params object[] args) => Show(stMessage, args, MessageBoxIcon.Warning);

        public void Information(string stMessage, string stKey, params object[] args) => Show(stMessage, args, MessageBoxIcon.Information);

        public PromptResult Prompt(string stMessage, PromptChoice choice, PromptResult defaultResult, string stKey, params object[] args)
        {
            var buttons = choice == PromptChoice.OKCancel ? MessageBoxButtons.OKCancel : choice == PromptChoice.YesNo ? MessageBoxButtons.YesNo : MessageBoxButtons.YesNoCancel;
            switch (MessageBox.Show(ConsoleMessageService.Format(stMessage, args), "ELREVIA", buttons, MessageBoxIcon.Question))
            {
                case DialogResult.OK: return PromptResult.OK;
                case DialogResult.Yes: return PromptResult.Yes;
                case DialogResult.No: return PromptResult.No;
                default: return PromptResult.Cancel;
            }
        }
    }
}
