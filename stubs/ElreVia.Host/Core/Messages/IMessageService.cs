// Stand-in for the IDE host framework: the service that tells the user something or asks a question.
namespace PELTELOR.ElreVia.Core.Messages
{
    public enum PromptChoice { OKCancel, YesNo, YesNoCancel }

    public enum PromptResult { OK, Cancel, Yes, No }

    public interface IMessageService
    {
        /// <summary>stKey names the message; args are formatted into it.</summary>
        void Error(string stMessage, string stKey, params object[] args);
        void Warning(string stMessage, string stKey, params object[] args);
        void Information(string stMessage, string stKey, params object[] args);
        PromptResult Prompt(string stMessage, PromptChoice choice, PromptResult defaultResult, string stKey, params object[] args);
    }
}
