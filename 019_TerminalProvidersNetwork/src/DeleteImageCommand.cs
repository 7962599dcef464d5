/*
 * Removes a named logo from the three item content folders: it reads the required "name"
 * parameter, builds three .xnb paths that must stay inside their folder, and deletes whichever of
 * them exist. A missing parameter, a bad name or no file found sets Faulted with a message; one or
 * more deletions set Done.
 */
using Terminal.Entities;
using Terminal.Service.Settings;
using System;
using System.Collections.Generic;
using System.IO;

namespace Terminal.Providers.Network
{
     [Serializable]
    public  class DeleteImageCommand:ICommand
    {
        public uint CommandId
        {
            get;
            set;
        }

        public CommandState State
        {
            get;
            set;
        }        

        public void Execute()
        {
            // An empty parameter map fails at once, before any path is built.
            if (this.Params.Count == 0)
            {
                State = CommandState.Faulted;
                RuntimeMessage = "Нема параметра";
                return;

            }

            string name="";
            string[] paths;
            try
            {
                // A missing "name" key throws KeyNotFoundException, and a name that leaves its
                // folder makes LogoPath throw; both end here as Faulted.
                name = this.Params["name"];
                paths = new string[] { LogoPath("Items1", name), LogoPath("Items2", name), LogoPath("Items3", name) };
            }
            catch (Exception)
            {                
                State = CommandState.Faulted;
                RuntimeMessage = "Невірно заданий параметр";
                return;
            }
            // Fails only when none of the three files exists; otherwise each file that exists is
            // deleted and the missing ones are skipped.
            if (!File.Exists(paths[0]) &&
                    !File.Exists(paths[1])
                    && !File.Exists(paths[2]))
            {
                State = CommandState.Faulted;
                RuntimeMessage = "Нема такого логотипу";
            }
            else
            {
                if (File.Exists(paths[0]))
                    File.Delete(paths[0]);
                if (File.Exists(paths[1]))
                    File.Delete(paths[1]);
                if (File.Exists(paths[2]))
                    File.Delete(paths[2]);
                State = CommandState.Done;
            }
        }

        /// <summary>
        /// Builds &lt;WorkDir&gt;/Content/&lt;folder&gt;/&lt;name&gt;.xnb and normalises it; a name
        /// such as "../x" resolves outside the folder, fails the prefix check and throws.
        /// </summary>
        private static string LogoPath(string folder, string name)
        {
            string baseDir = Path.GetFullPath(ApplicationConfig.Instance.WorkDir + "/Content/" + folder + "/");
            string full = Path.GetFullPath(baseDir + name + ".xnb");
            if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("name");
            return full;
        }
        /// <summary>
        /// A zero timeout makes CommandProcessor use its 10-minute default.
        /// </summary>
        public TimeSpan Timeout { get { return TimeSpan.FromSeconds(0); } }

        public string RuntimeMessage { get; set; }

        public Dictionary<string, string> Params
        {
            get;
            set;            
        }


        public bool NeedLockScreen
        {
            get  {return false;}            
        }
        public int Tryes
        {
            get;
            set;
        }
        public bool NeedRestart
        {
            get;
            set;            
        }

        public bool NeedReboot
        {
            get;
            set;
        }

        public byte CommandType
        {
            get { return 19; }
        }
    }
}
