/*
 * Turns incoming executers into commands, reports each one's progress back through the ClientMQ
 * sender, and runs them one at a time on a background worker thread. Enqueue parses and
 * acknowledges a command as Processing, or as Failed when parsing yields nothing, then queues it
 * and starts the worker if none is running. The worker gives each command its own thread with a
 * bounded Join, reports Working and then the final state, and retries commands that ended without
 * a state. The static IsWork flag and the queue lock together keep to a single worker, and a new
 * one is started if commands arrive while the old one is finishing. After the queue drains, any
 * reboot or restart that a command asked for is carried out, after the processing page has been
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Settings;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.ManagerApplication;
using Terminal.Service.Loging;
using System.Threading.Tasks;
using System.Diagnostics;
using Terminal.Providers.Hardware.PosTerminal;
using Terminal.Service;

namespace Terminal.Providers.Network
{
    public class CommandProcessor : IThreadQueue<ICommand>, ICommandProcessor
    {
        /// <summary>
        /// Holds the pending commands and is also the lock object for Enqueue, Dequeue and the
        /// worker's final hand-off.
        /// </summary>
        private Queue<ICommand> _queue;
        private Thread _workerThread;
        /// <summary>
        /// Set once a command with NeedRestart has run; from then on commands that do not lock the
        /// screen are skipped, and this class never sets it back to false.
        /// </summary>
        private bool _needRestart;
        private bool _needReboot;
        /// <summary>
        /// Static, so it is shared by every instance; true from the moment a worker is started
        /// until that worker clears it at its end, or until Stop does.
        /// </summary>
        public static bool IsWork { get; private set; }
        public static string IdMainProcesses { get; set; }
        public static bool BasketSessionOpened { get; set; }
        /// <summary>
        /// Replaced on every Enqueue(CommandExecuter) call and kept as a field so that its Executer
        /// can still be read after a failed parse.
        /// </summary>
        Parser _parser;
        ClientMQ _sender;

        public CommandProcessor(ClientMQ sender)
        {
            this._queue = new Queue<ICommand>();
            this._sender = sender;
        }

        /// <summary>
        /// Parses one received executer; a non-null command is acknowledged as Processing before it
        /// is queued, so the sender sees that state ahead of Working and the final answer.
        /// </summary>
        public void Enqueue(CommandExecuter executer)
        {
            _parser = new Parser();            
            ICommand command = _parser.Parse(executer);
            if (command is RebootCommand) ForcedReboot();

            if (command!=null)
            {
                _sender.SendCommandAnswer(new CommandAnswer() { CommandId = command.CommandId, Message = "", State = CommandState.Processing, Type = ((CommandType)command.CommandType).ToString() });
                 this.Enqueue(command);
            }
            else
            {
                // A null result means parsing failed; a Failed answer can only be sent when the
                // parser kept the executer, because its id and type are needed for the answer.
                if (_parser.Executer != null)
                {
                    _sender.SendCommandAnswer(new CommandAnswer() { CommandId = _parser.Executer.CommandId, Message = string.Empty, State = CommandState.Failed, Type = ((CommandType)_parser.Executer.CommandType).ToString() });
                }
            }
         }

         /// <summary>
         /// Fire-and-forget: waits 300000 ms (5 minutes), then waits on LockerWaiting, logs, pauses
         /// 3 s and calls the system reboot, whatever state the queue is in; any exception is only
         /// logged.
         /// </summary>
         private static void ForcedReboot()
         {
             Task.Run(() =>
                 {
                     try
                     {
                         Thread.Sleep(300000);
                         LockerWaiting.Wait();
                         Logs.Main.Info("Выполняем принудительную перезагрузку терминала");
                         Thread.Sleep(3000);
                         Helper.SyscallSystem("reboot");
                     }
                     catch (Exception e)
                     {
                         Logs.AppError.Warning(e.ToString());
                     }
                 });
         }

         public void VerifyDB()
         {
         }

         /// <summary>
         /// Also used by the worker to requeue a retried command; in that case IsWork is already
         /// true, so no second worker is started.
         /// </summary>
         public void Enqueue(ICommand item)
         {
             if (item is RebootCommand) ForcedReboot();
             lock (_queue)
             {
                 this._queue.Enqueue(item);

                 // The check and the start happen under the queue lock, the same lock the worker
                 // holds when it clears IsWork, so a command is never left queued with no worker
                 // to take it.
                 if (!IsWork)
                 {
                     Logs.AMQ.Info("Старт выполнения команд");
                     IsWork = true;                    
                     _workerThread = new Thread(Processor);
                     _workerThread.Name = Thread.CurrentThread.Name + "/t_195";
                     _workerThread.IsBackground = true;
                     _workerThread.Priority = ThreadPriority.BelowNormal;
                     _workerThread.Start();
                 }
             }
         }

         /// <summary>
         /// Waits up to 180000 ms (3 minutes) for the worker to finish, then aborts it, which lands
         /// in Processor's ThreadAbortException handler; IsWork is cleared here only when the
         /// worker was still alive, otherwise the worker clears it itself.
         /// </summary>
         public void Stop()
         {             
             if (IsWork)
             {
                 if (_workerThread.IsAlive)
                 {
                         _workerThread.Join(180000);
                     Logs.AMQ.Info("Останавливаем очередь выполнения комманд");
                     if (_workerThread.IsAlive) _workerThread.Abort();                         
                     IsWork = false;
                 }
             }
         }

         /// <summary>
         /// Запустить очередь выполнения команд
         /// </summary>
         public void Start()
         {                         
             // Does nothing when a worker is already running or when nothing is queued; the worker
             // calls this from inside the queue lock on its way out.
             if (!IsWork && _queue.Count > 0)
             {
                 IsWork = true;
                 Logs.AMQ.Info("Стартуем очередь выполнения комманд");
                 _workerThread = new Thread(Processor);
                 _workerThread.Name = Thread.CurrentThread.Name + "/t_212";
                 _workerThread.IsBackground = true;
                 _workerThread.Priority = ThreadPriority.BelowNormal;
                 _workerThread.Start();
             }
         }

         /// <summary>
         /// An empty queue makes Queue.Dequeue throw InvalidOperationException; this turns it into
         /// a plain Exception, which Processor logs before moving on to its next iteration.
         /// </summary>
         private ICommand Dequeue()
         {
             lock (_queue)
             {
                 try
                 {
                    return this._queue.Dequeue();                
                 }
                 catch (System.InvalidOperationException )
                 {                     
                     throw new Exception();
                 }
             }
         }

         /// <summary>
         /// Worker loop: pauses 1 s before starting and 1 s before each command, runs the commands
         /// in order until the queue is empty or IsWork is cleared, then acts on any pending reboot
         /// or restart and finally hands off to a new worker if more commands arrived.
         /// </summary>
         private void  Processor()
         {                      
             ICommand command=null;
             try
             {                
                 Thread.Sleep(1000);
                 Dictionary<string, object> dicGoLockScreen=null;
                 while (_queue.Count>0)
                 {
                     if (!IsWork)
                     {                         
                         break;
                     }                     
                     Thread.Sleep(1000);
                     try
                     {
                         command = Dequeue();
                     }                     
                     catch (Exception e)
                     {
                         Logs.AMQ.Debug("Ошибка извлечения команды. {0}", e.ToString());
                         continue;
                     }
                     if (command == null) continue;
                     // Commands that lock the screen first wait on LockerWaiting, then switch to
                     // the ProcessingOrder page; the command type goes in as the public
                     // description only when a display message exists for that type.
                     if (command.NeedLockScreen)
                     {
                         LockerWaiting.Wait();
                         string name = ((CommandType)command.CommandType).ToString();
                         Dictionary<string, object> lockPar = new Dictionary<string, object>(2);
                         lockPar.Add("privateDescription", "Виконується команда " + name);  
                         if (DisplayMessages.IsExistDisplayMessage((CommandType)command.CommandType)) lockPar.Add("publicDescription", command.CommandType);
                                    InterfaceSettings.SetCurentPage(InterfacePage.ProcessingOrder, lockPar);
                     }
                     else if (_needRestart)
                         continue;
                     // Working is reported before the execution thread starts, so the sender sees
                     // Processing, then Working, then the final state.
                     _sender.SendCommandAnswer(new CommandAnswer() { CommandId = command.CommandId, Message = string.Empty, State = CommandState.Working, Type = ((CommandType)command.CommandType).ToString() });
                     // Execute runs on a separate thread so that the worker can bound it with
                     // Join; any exception marks the command Faulted with the exception's message,
                     // and an OutOfMemoryException also calls Manager.Reboot.
                     Thread t = new Thread(() =>
                     {
                         try
                         {
                             Logs.AMQ.Info("Команда {0} в работе", command.ToString());
                             command.Execute();
                             Logs.AMQ.Info("Команда {0} завершена", command.ToString());
                         }
                         catch (OutOfMemoryException e)
                         {
                             Logs.AppError.Warning(e.ToString());
                             command.State = CommandState.Faulted;
                             command.RuntimeMessage = e.Message;
                             Manager.Reboot();
                         }
                         catch (Exception e)
                         {
                             Logs.AppError.Warning(e.ToString());
                             command.State = CommandState.Faulted;
                             command.RuntimeMessage = e.Message;
                         }
                     });
                     t.Name = Thread.CurrentThread.Name + "/t_201";
                     t.IsBackground = true;
                     t.Priority = ThreadPriority.BelowNormal;
                     t.Start();
                     // Set when the command is still running after its timeout; the final answer
                     // then reports Abort in place of the command's own state.
                     bool abort=false;
                     // Timeout zero means no timeout of the command's own; the else branch uses a
                     // fixed 600000 ms (10 minutes). A command still running then is interrupted at its
                     // next wait or sleep, and its thread's catch marks it Faulted.
                     if (command.Timeout > TimeSpan.FromSeconds(0))
                     {
                         // Join returns true only when the command finished within its own
                         // Timeout.
                         if (t.Join(command.Timeout)) Logs.AMQ.Info("Команда завершилась");
                         if (t.IsAlive)
                         {
                             t.Interrupt();
                             abort=true;
                             Logs.AMQ.Info("Команда прервана по таймауту");
                         }
                         // Requeues only a command that ended with its state still Unknown; the
                         // decrement happens after the comparison, so Tryes = 2 gives two more
                         // runs (2 > 0 leaves 1, 1 > 0 leaves 0, then 0 > 0 fails).
                         if (command.State == CommandState.Unknown && command.Tryes-- > 0)
                             this.Enqueue(command);
                     }
                     else
                     {
                         // 600000 ms is the 10-minute limit used when the command sets no timeout
                         // of its own.
                         if (t.Join(600000)) Logs.AMQ.Info("Команда завершилась");
                         if (t.IsAlive)
                         {
                             t.Interrupt();
                             abort = true;
                             Logs.AMQ.Info("Команда прервана по таймауту");
                         }
                         if (command.State == CommandState.Unknown && command.Tryes-- > 0)
                             this.Enqueue(command);
                     }                     
                     // The final answer is sent even when the command was just requeued; a null
                     // RuntimeMessage is sent as an empty string.
                     _sender.SendCommandAnswer(new CommandAnswer() { CommandId = command.CommandId, Message = (command.RuntimeMessage == null) ? "" : command.RuntimeMessage, State = abort?CommandState.Abort:command.State, Type = ((CommandType)command.CommandType).ToString() });
                     if (command.NeedLockScreen) {
                         // An Update (type 13) gets a 20 second pause after a screen-locking command, before
                         // the next step.
                         if(command.CommandType==(byte)CommandType.Update)
                         Thread.Sleep(20000);
                     }                        
                     // Reboot and restart requests are only recorded here and carried out after
                     // the whole queue has drained, so the commands after this one still run.
                     if (command.NeedReboot)
                         _needReboot = true;
                     if (command.NeedRestart)
                     {
                         _needRestart = true;
                         // Only the first restarting command that has a display message supplies
                         // the public description for the page shown before the restart.
                         if (dicGoLockScreen == null && DisplayMessages.IsExistDisplayMessage((CommandType)command.CommandType))
                         {
                             dicGoLockScreen = new Dictionary<string, object>(1);
                             dicGoLockScreen.Add("publicDescription", command.CommandType);                             
                         }                         
                     }                   
                 }
                 // Reached once the queue is empty or IsWork has been cleared.
                 Thread.Sleep(1000);                
                 if (_needReboot || _needRestart)
                 {
                     // The ProcessingOrder page is shown, if it is not already up, and left on
                     // screen for 6 s before the terminal goes down.
                     if (InterfaceSettings.CurentPage != InterfacePage.ProcessingOrder)
                     {
                         LockerWaiting.Wait();
                         InterfaceSettings.SetCurentPage(InterfacePage.ProcessingOrder, dicGoLockScreen);                         
                     }
                     Thread.Sleep(6000);
                 }
                 else if (InterfaceSettings.CurentPage == InterfacePage.ProcessingOrder)
                     InterfaceSettings.SetCurentPage(InterfacePage.LockScreen, true);
                 // Reboot takes precedence when both reboot and restart were requested.
                 if (_needReboot)                     
                     Manager.Reboot();
                 else if (_needRestart)                     
                     Manager.Restart(0);
             }
             catch (ThreadAbortException)
             {
                 Logs.AMQ.Info("Принудительная остановка выполнения команд");
             }
             catch (Exception e)
             {
                 Logs.AppError.Warning(e.ToString());
             }
             // Also runs after an abort or an exception: the processing page goes back to the lock
             // screen after 2 s, unless a reboot or restart is pending or the point is locked.
             if (InterfaceSettings.CurentPage == InterfacePage.ProcessingOrder && !(_needReboot || _needRestart) && !ApplicationConfig.Instance.Point.Locked)            
             {
                 Thread.Sleep(2000);
                 InterfaceSettings.SetCurentPage(InterfacePage.LockScreen, null);
             }
             // IsWork is cleared under the queue lock, so a command that Enqueue added after the
             // loop ended is picked up by the Start call here.
             lock (_queue)
             {
                 IsWork = false;
                 if (_queue.Count > 0) Start();
             }
         }
    }
}
