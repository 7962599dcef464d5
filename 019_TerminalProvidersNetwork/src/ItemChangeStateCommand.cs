/*
 * Enables or disables one operator, service or item by id, depending on the "type", "id" and
 * "enable" parameters. Each of the three cases follows the same steps: look up the entry in the
 * in-memory dictionary, stop early if it is missing or already has the requested status, change
 * the status in storage through the matching data store, and only when that succeeds update the
 * dictionary entry and write the array back through the dictionary property. Unparseable
 * parameters or an unknown type set Faulted with a message.
 */
using System;
using Terminal.Entities;
using Terminal.Service.Settings;
using System.Linq;
using Terminal.Providers.Storage;

namespace Terminal.Providers.Network
{
     [Serializable]
    public  class ItemChangeStateCommand:ICommand
    {
        /// <summary>
        /// These three fields are filled by ParseParams, and Execute reads them only after it
        /// returns true.
        /// </summary>
        long _dictionaryId;
        byte _type;
        ItemStatus _enabled;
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

        public System.Collections.Generic.Dictionary<string,string> Params
        {
            get;
            set;
        }


        public bool NeedLockScreen
        {
            get  {return false;}            
        }
        public byte CommandType
        {
            get { return 9; }
        }
        public void Execute()
        {
            // ParseParams has to run first, because the switch and every lookup below use the
            // fields it fills.
            if (this.ParseParams())
            {
                switch (_type)
                {
                    // Type 1 selects operators, 2 services and 3 items; any other value falls
                    // through to the default case.
                    case 1: OperatorsDataStorage opt = TotalStorage.Instance.OperatorsData;
                        // SingleOrDefault returns null when there is no match but throws when two
                        // entries share the id; that exception leaves Execute and is turned into
                        // Faulted by the processor's execution thread.
                        Operator newOperator = ApplicationConfig.Instance.Dictionaries.Dictionary.Operators.SingleOrDefault(x => (x.Id == this._dictionaryId));
                        if (newOperator == null)
                        {
                            State = CommandState.Faulted;
                            RuntimeMessage = string.Format("Даного оператора {0} нема в довіднику", _dictionaryId);
                            break;
                        }
                        // A status that is already the requested one counts as Done, and storage
                        // is not touched.
                        if (newOperator.Status == _enabled)
                        {
                            State = CommandState.Done;
                            RuntimeMessage = string.Format("Статус даного оператора і був таким", _dictionaryId);
                            break;
                        }
                        // Storage is changed first; the in-memory dictionary is updated only when
                        // ChangeStatus returns true, so a failed store leaves both sides
                        // unchanged.
                        if (opt.ChangeStatus(_enabled, _dictionaryId))
                        {                            
                            newOperator.Status = _enabled;
                            // The dictionary is copied to an array, the entry with the matching id
                            // is replaced, and the array is assigned back through the Operators
                            // setter.
                            var tmp = ApplicationConfig.Instance.Dictionaries.Dictionary.Operators.ToArray();
                            for (int i = 0; i < tmp.Count(); i++)
                            {
                                if (tmp[i].Id == newOperator.Id)
                                {
                                    tmp[i] = newOperator;
                                    break;
                                }
                            }
                            ApplicationConfig.Instance.Dictionaries.Dictionary.Operators = tmp;
                            State = CommandState.Done;
                        }
                        else { State = CommandState.Faulted; RuntimeMessage = string.Format("Неможливо змінити статус оператора. Можливо в БД не існує оператора {0}", _dictionaryId); }
                        break;
                    // Same steps as the operator case, against the services store and the Services
                    // dictionary.
                    case 2: ServicesDataStorage srv = TotalStorage.Instance.ServicesData;
                        Entities.Service newService = ApplicationConfig.Instance.Dictionaries.Dictionary.Services.SingleOrDefault(x => (x.Id == this._dictionaryId));
                        if (newService == null)
                        {
                            State = CommandState.Faulted;
                            RuntimeMessage = string.Format("Даного сервісу {0} нема в довіднику", _dictionaryId);
                            break;
                        }
                        if (newService.Status == _enabled)
                        {
                            State = CommandState.Done;
                            RuntimeMessage = string.Format("Статус даного сервісу і був таким", _dictionaryId);
                            break;
                        }
                        if (srv.ChangeStatus(_enabled, _dictionaryId))
                        {
                            
                            newService.Status = _enabled;
                            var tmp = ApplicationConfig.Instance.Dictionaries.Dictionary.Services.ToArray();
                            for (int i = 0; i < tmp.Count(); i++)
                            {
                                if (tmp[i].Id == newService.Id)
                                {
                                    tmp[i] = newService;
                                    break;
                                }
                            }
                            ApplicationConfig.Instance.Dictionaries.Dictionary.Services = tmp;
                            State = CommandState.Done;
                        }
                        else { State = CommandState.Faulted; RuntimeMessage = string.Format("Неможливо змінити статус сервісу. Можливо в БД не існує сервісу {0}", _dictionaryId); }
                        break;
                    // Same steps again, against the items store and the Items dictionary.
                    case 3: ItemsDataStorage itm = TotalStorage.Instance.ItemsData;
                        Item newItem = ApplicationConfig.Instance.Dictionaries.Dictionary.Items.SingleOrDefault(x => (x.Id == this._dictionaryId));
                        if (newItem == null)
                        {
                            State = CommandState.Faulted;
                            RuntimeMessage = string.Format("Даного оператора {0} нема в довіднику", _dictionaryId);
                            break;
                        }
                        if (newItem.Status == _enabled)
                        {
                            State = CommandState.Done;
                            RuntimeMessage = string.Format("Статус даного оператора і був таким", _dictionaryId);
                            break;
                        }
                        if (itm.ChangeStatus(_enabled, _dictionaryId))
                        {
                            
                            newItem.Status = _enabled;
                            var tmp = ApplicationConfig.Instance.Dictionaries.Dictionary.Items.ToArray();
                            for (int i = 0; i < tmp.Count(); i++)
                            {
                                if (tmp[i].Id == newItem.Id)
                                {
                                    tmp[i] = newItem;
                                    break;
                                }
                            }
                            ApplicationConfig.Instance.Dictionaries.Dictionary.Items = tmp;
                            State = CommandState.Done;
                        }
                        else { State = CommandState.Faulted; RuntimeMessage = string.Format("Неможливо змінити статус елементу. Можливо в БД не існує елементу {0}", _dictionaryId); }
                        break;
                    // Reached for any type other than 1, 2 or 3, after the parameters themselves
                    // parsed successfully.
                    default:

                        State = CommandState.Faulted;
                        RuntimeMessage = "В довідниках такого типу не існує";
                        break;
                }
            }
            else
            {
                RuntimeMessage = "Неможливо розпарсити параметри";
                State = CommandState.Faulted;
            }
        }
        public TimeSpan Timeout
        {
            // A zero timeout makes CommandProcessor use its 10-minute default.
            get { return TimeSpan.FromSeconds(0); }
        }
        public string RuntimeMessage
        {
            get;
            set;
        }
        /// <summary>
        /// Returns false for a null map, a missing key, non-numeric text or a value too large for
        /// its type (for example "type" = "300" overflows a byte); "enable" is cast to ItemStatus
        /// without checking that the value is defined.
        /// </summary>
        private bool ParseParams()
        {
            try
            {                
                _type = Convert.ToByte(this.Params["type"]);
                _dictionaryId = Convert.ToInt64(this.Params["id"]);
                _enabled = (ItemStatus)Convert.ToByte(this.Params["enable"]);               
            }
            catch (Exception){return false;}
            return true;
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
    }
}
