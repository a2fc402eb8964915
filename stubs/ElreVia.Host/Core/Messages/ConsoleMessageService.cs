// Stand-in for the IDE host framework: the message service of the no-UI mode. Errors and warnings go to
// standard error, information to standard output. Without prompts a question takes its default answer;
// with prompts it is asked on the console.
using System;
using System.Linq;

namespace PELTELOR.ElreVia.Core.Messages
{
    public class ConsoleMessageService : IMessageServiceWithKeys
    {
        readonly bool _bNoPrompts;

        public ConsoleMessageService(bool bNoPrompts) { _bNoPrompts = bNoPrompts; }

        internal static string Format(string stMessage, object[] args) => args == null || args.Length == 0 ? stMessage : string.Format(stMessage, args);

        public void Error(string stMessage, string stKey, params object[] args) => Console.Error.WriteLine("Error: " + Format(stMessage, args));

        public void Warning(string stMessage, string stKey, params object[] args) => Console.Error.WriteLine("Warning: " + Format(stMessage, args));

        public void Information(string stMessage, string stKey, params object[] args) => Console.WriteLine(Format(stMessage, args));

        public PromptResult Prompt(string stMessage, PromptChoice choice, PromptResult defaultResult, string stKey, params object[] args)
        {
            var answers = choice == PromptChoice.OKCancel ? new[] { PromptResult.OK, PromptResult.Cancel }
                : choice == PromptChoice.YesNo ? new[] { PromptResult.Yes, PromptResult.No }
                : new[] { PromptResult.Yes, PromptResult.No, PromptResult.Cancel };
            Console.WriteLine(Format(stMessage, args));
            if (_bNoPrompts)
            {
                Console.WriteLine("-> " + defaultResult);
                return defaultResult;
            }
            while (true)
            {
                Console.Write("[{0}]: ", string.Join("/", answers));
                var stLine = Console.ReadLine();
                if (stLine == null) return defaultResult;
                var match = answers.Where(a => a.ToString().Equals(stLine.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
                if (match.Length == 1) return match[0];
            }
        }
    }
}
