/*
 * Turns a CommandExecuter into an ICommand by mapping its CommandType to a class named after the
 * type plus "Command". It creates that class by reflection and copies the id and any non-empty
 * parameters across. Any failure, including no matching class, is logged and yields null.
 */
using System;
using System.Linq;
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
                // Several CommandType names share a value (other spellings); the class bears one of them.
                ident = Executer.CommandType + "Command";
                var type = AssemblyHelper.GetTypeByName(ident) ?? Enum.GetNames(typeof(CommandType))
                    .Where(n => Enum.Parse(typeof(CommandType), n).Equals(Executer.CommandType))
                    .Select(n => AssemblyHelper.GetTypeByName(n + "Command")).FirstOrDefault(t => t != null);
                // If no type was found, CreateInstance throws on the null type and the catch
                // returns null; a type that is not an ICommand makes command null, and the next
                // line throws likewise.
                command = Activator.CreateInstance(type) as ICommand;
                command.CommandId = Executer.CommandId;
                // An empty Params dictionary is not copied, so the new command keeps its own
                // default, which is null for the command classes shown.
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
