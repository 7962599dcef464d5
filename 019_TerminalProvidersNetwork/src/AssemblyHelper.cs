/*
 * Finds, once at type initialization, every concrete class in the assembly that defines ICommand
 * which implements ICommand, and looks those classes up by simple type name. A failure during the
 * scan is only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Terminal.Service.Loging;

namespace Terminal.Providers.Network
{
    public static class AssemblyHelper
    {
        private static readonly List<Type> AllTypes;

        static AssemblyHelper()
        {
            try
            {
                AllTypes =
                    Assembly.GetAssembly(typeof(ICommand))
                        .GetTypes()
                        .Where(
                            x =>
                                !x.IsAbstract && x.IsClass &&
                                x.GetInterfaces().Any(z => z == typeof(ICommand))).ToList();
            }
            catch (Exception e)
            {
                Logs.AMQ.Error(e.ToString());
            }
        }

        public static Type GetTypeByName(string name)
        {
            // Returns null when no class has that name, and throws if two classes share it.
            return AllTypes.SingleOrDefault(x => x.Name == name);
        }
    }
}
