using System;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Network
{
    internal class Parser
    {
        private string ident;
        private ICommand command;

        public CommandExecuter Executer { get; private set; }

        public ICommand Parse(CommandExecuter executer)
        {
            try
            {
                Executer = executer;
                ident = Executer.CommandType + "Command";
                var type = AssemblyHelper.GetTypeByName(ident);
                command = Activator.CreateInstance(type) as ICommand;
                command.CommandId = Executer.CommandId;
                if (Executer.Params != null && Executer.Params.Count > 0)
                {
                    command.Params = Executer.Params;
                }

                return command;
            }
            catch (Exception ex)
            {
                Logs.AMQ.Error("Ошибка преобразования комманды {0}, Стек {1}", ex.Message, ex.StackTrace);
            }

            return null;
        }
    }
}
