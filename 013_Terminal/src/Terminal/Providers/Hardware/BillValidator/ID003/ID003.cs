using System;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Terminal.Entities;
using Terminal.ManagerApplication;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.BillValidator.ID003
{
	/// <summary>
	/// Купюроприемник, работающий по протоколу ID 003
	/// </summary>
	public class ID003 : BillValidator
	{
		#region Fields

		/// <summary>
		/// Команда укладки купюры
		/// </summary>
		private const byte StackCommand = 0x42;

		/// <summary>
		/// Команда возврата купюры
		/// </summary>
		private const byte ReturnCommand = 0x43;

		/// <summary>
		/// Состояние ожидания купюры
		/// </summary>
		private const byte IdlingState = 0x11;

		/// <summary>
		/// Был ли уже вызван метод Dispose.
		/// </summary>
		private bool _disposed;

		//лок для устранения одновременного доступа к serialPort нескольких потоков
		private readonly object workPortLockObject = new object();

		/// <summary>
		/// Ошибки купюроприемника
		/// </summary>
		private BillErrorsEventHandler BillErrors;

		/// <summary>
		/// Обработчик события получения купюры
		/// </summary>
		private BillReceivedEventHandler BillReceive;

		/// <summary>
		/// событие возващения купюры false до события BillReceive
		/// </summary>
		private Func<BillAccept, string, bool> BillValidating;

		/// <summary>
		/// Получает или задает флаг получения денег
		/// </summary>
		private bool _isReceiveBills;

		/// <summary>
		/// Получает или задает флаг паузы
		/// </summary>
		private bool _paused;

		#endregion

		#region Private Methods

		/// <summary>
		/// Проверить таймаут ожидания купюры
		/// </summary>
		/// <returns></returns>
		private bool BillAceptingTimeout(int nominal, DateTime exitTime, int lastStatus)
		{
			//Если таймаут еще не вышел
			if (exitTime.CompareTo(DateTime.Now) >= 0)
				return false;
			//если таймаут вышел
			Logs.BillValidator.Error($"Приём купюр: Вышел таймаут ожидания укладки купюры номиналом {nominal}, последний статус {lastStatus}");
			BillErrors?.Invoke(true);
			return true;
		}

		/// <summary>
		/// Метод для потока, прослушивающий купюроприемник.
		/// </summary>
		private void BillListenerThread()
		{
			try
			{
				// The loop runs until another thread sets validatorThreadStop; the finally block
				// sets it back to true so that any loop or wait that checks the flag sees the
				// thread as stopped, even after an exception.
				validatorThreadStop = false;
				while (validatorThreadStop == false)
				{
					switch (validatorActionType)
					{
						case ActionType.RefreshingStatus:
							RefreshCasseteStatus();
							break;
						case ActionType.ReceivingBills:
							ListenForBills();
							break;
					}

					Thread.Sleep(50);
				}
			}
			catch (Exception e)
			{
				Logs.BillValidator.Error("Ошибка потока прослушивания купюроприемника: " + e);
				BillErrors?.Invoke(true);

				// Clearing validatorThread here makes StartReceiveBills refuse to start until Init
				// creates a new listener thread.
				validatorThread = null;
			}
			finally
			{
				validatorThreadStop = true;
			}
		}

		/// <summary>
		/// Метод ожидающий пока купюра будет принята
		/// </summary>
		private bool BillStacked(int nominal)
		{
			// A note has two minutes to reach the BillValid state after the stack command; after
			// that BillAceptingTimeout reports an error and the note is not credited.
			DateTime exitTime = DateTime.Now.Add(new TimeSpan(0, 2, 0));

			// -1 marks "no usable reply" so the timeout log can tell a missing or short answer
			// apart from a real status byte.
			int lastStatus = -1;
			do
			{
				if (BillAceptingTimeout(nominal, exitTime, lastStatus))
				{
					return false;
				}

				//Опрашиваем статус
				byte[] statusPollResult = ProcessPollStatusCommand();

				//0 - байт адреса, 1 - байт длины, 2 - байт ответа
				if (statusPollResult != null && statusPollResult.Length >= 3)
				{
					lastStatus = statusPollResult[2];
				}
				else
				{
					lastStatus = -1;
				}
			} while (validatorThreadStop == false && lastStatus != Protocol.BillValid);
			return true;
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// Освобождает все ресурсы, используемые объектом <see cref="Entities.BillValidator"/>.
		/// </summary>
		/// <param name="disposing">Если значение true, то освобождаются управляемые и неуправляемые ресурсы;
		/// значение false освобождает только неуправляемые ресурсы. </param>
		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					// When the listener thread cannot be stopped, _disposed is first set to false
					// here, but the next line sets it to true anyway, so Dispose runs only once
					// whatever the thread join returns.
					_disposed = TryCloseExistingThread();
				}

				_disposed = true;
			}

			// Call base class implementation.
			base.Dispose(disposing);
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Поставить опрос приема купюр на паузу
		/// </summary>
		public override void Pause()
		{
			_paused = true;
		}

		/// <summary>
		/// Возобновить процесс опроса купюроприемника
		/// </summary>
		public override void Resume()
		{
			_paused = false;
		}

		#endregion

		#region Internal Methods

		/// <summary>
		/// Метод, в котором происходит общение между терминалом и валидатором,
		/// после записи реквеста в порт по передаваемой команде
		/// и возвращает результат операции.
		/// Может вернуть null, если купюроприемник не отвечает
		/// </summary>
		/// <param name="aCommand">
		/// Байт - команда
		/// </param>
		/// <param name="aData">
		/// Доп. данные
		/// </param>
		/// <returns></returns>
		internal byte[] DoCommand(byte aCommand, byte[] aData)
		{
			return DoCommand(aCommand, aData, 200);
		}


		/// <summary>
		/// Both this attribute and the lock below serialize port access: the attribute locks on the
		/// instance, the inner lock guards the shared port, so a poll from the listener thread and
		/// a command from another caller cannot interleave bytes on the wire.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal byte[] DoCommand(byte aCommand, byte[] aData, int timeOut = 100)
		{
			lock (workPortLockObject)
			{
				if (new CashMessage(aCommand, aData).SendCommand(serialPort) == false)
				{
					return null;
				}

				try
				{
					//Чтобы гарантированно получить ответ
					if (timeOut != 0)
					{
						// The reply is not awaited by framing; the code sleeps a fixed time and
						// then takes whatever bytes have arrived. With the two-argument overload
						// this is 200 ms per command, so every poll costs at least that long.
						Thread.Sleep(timeOut);
					}

					if (serialPort.BytesToRead == 0)
					{
						ValidatorLog.WriteMultiRepeatingDebug(
							$"<- {serialPort.PortName}: {ByteArrayConvertor.ToHexString(null)}", 
							ValidatorRepeatingMessage.PortRead);
						//Не получили ответ
						return null;
					}

					// BytesToRead is read once to size the buffer; bytes arriving after this point
					// are left in the port buffer and show up at the start of the next command's
					// reply.
					byte[] myResult = new byte[serialPort.BytesToRead];
					for (int i = 0; i < myResult.Length; i++)
					{
						myResult[i] = (byte)serialPort.ReadByte();
					}

					ValidatorLog.WriteMultiRepeatingDebug(
						$"<- {serialPort.PortName}: {ByteArrayConvertor.ToHexString(myResult)}", 
						ValidatorRepeatingMessage.PortRead);
					return myResult;
				}
				catch (Exception e)
				{
					Logs.BillValidator.Error(string.Format("Ошибка {0} при чтении из порта", e));
					return null;
				}
			}
		}

		#endregion

		#region Abstract Methods

		/// <summary>
		/// Получить статус кассеты
		/// </summary>
		/// <returns>Статус кассеты</returns>
		public override CasseteStatus GetCassetteStatus()
		{
			// While notes are being received, the listener thread owns the polling, so the last
			// known cassette status is returned instead of sending a second status request.
			if (!_isReceiveBills) 
			{
				try
				{
					// Polling is held back while paused; this blocks the caller in one-second
					// steps until Resume is called.
					while (_paused)
					{
						Thread.Sleep(1000);
					}
					byte[] commandResult = DoCommand(Protocol.StatusRequest, null);
					TransformAndUpdateStatus(commandResult);
					Thread.Sleep(10);

					// The null check must come before indexing byte 2, which holds the status in a
					// reply laid out as address, length, status.
					if (commandResult == null) return CasseteStatus.Undefined; // На случай, когда отвалился купюроприемник
					if (commandResult[2] == Protocol.StackerRemove)
					{
						// ChangeCassetteStatus is only called on a real change, so the finally
						// block can compare previous and current status and log each transition
						// once.
						if (Status.PreviousCasseteStatus != CasseteStatus.OutOfPosition) Status.ChangeCassetteStatus(CasseteStatus.OutOfPosition);
						return CasseteStatus.OutOfPosition;
					}

					if (commandResult[2] == Protocol.StackerFull)
					{
						if (Status.PreviousCasseteStatus != CasseteStatus.Full) Status.ChangeCassetteStatus(CasseteStatus.Full);
						return CasseteStatus.Full;
					}

					if (Status.PreviousCasseteStatus != CasseteStatus.InPosition)
					{
						Status.ChangeCassetteStatus(CasseteStatus.InPosition);
					}
					return CasseteStatus.InPosition;
				}
				finally
				{
					if (Status.PreviousCasseteStatus != Status.CurrentCasseteStatus)
					{
						Logs.BillValidator.Payment($"Изменился статус кассеты купюроприемника \"{Status.CurrentCasseteStatus}\"");
					}
				}
			}

			return Status.PreviousCasseteStatus;
		}

		/// <summary>
		/// Получить текущую валюту, работающую в данном купюроприемнике
		/// </summary>
		/// <returns></returns>
		public override Currency GetCurr()
		{
			return Currency.UAH;
		}

		/// <summary>
		/// Получить текущий номинал
		/// </summary>
		/// <param name="res">Массив с командой</param>
		/// <returns>Номинал купюры</returns>
		private static int GetNominal(byte[] res)
		{
			// Byte 3 of an escrow reply carries the denomination code. For example 0x65 maps to
			// 20. An unknown code gives -1, and that value is still passed on to BillValidating.
			switch (res[3])
			{
				case 0x61:
					return 1;
				case 0x62:
					return 2;
				case 0x63:
					return 5;
				case 0x64:
					return 10;
				case 0x65:
					return 20;
				case 0x66:
					return 50;
				case 0x67:
					return 100;
				case 0x68:
					return 200;
				case 0x69:
					return 500;
				case 0x6A:
					return 1000;
			}

			return -1;
		}

		/// <summary>
		/// Получить имя котюроприемника.
		/// </summary>
		public override string GetValidatorName()
		{
			return "CashCode, JCM (Protocol)";
		}

		/// <summary>
		/// Метод инициализации порта.
		/// </summary>
		protected override EventType Init(bool forSearch)
		{
			// The state starts as an init error, and each Process step overwrites it on failure,
			// so the value returned by this method shows which step failed.
			_lastState = EventType.BillValidatorInitializeError;
			Logs.BillValidator.Info("Инициализация: Модель купюроприемника {0}.", GetValidatorName());

			//проврека, есть ли уже запущенный поток
			if (TryCloseExistingThread() == false)
			{
				Logs.BillValidator.Warning("Инициализация: Невозможно закрыть существующий поток купюроприемника. Возможно непредсказуемое поведение в дальнейшем.");
			}

			// The device is tried at 9600 baud first, then at 19200 below; both attempts use the
			// same reset, poll and identify sequence, and the first one that passes decides the
			// speed.
			if (TryOpenPort(9600) == false) return EventType.InitBillValidatorPortNotOpen;

			// Сброс, проверка, идентификация
			if (ProcessResetCommand()
			 && ProcessPollCommand()
			 && ProcessIdentificationCommand())
			{
				Logs.BillValidator.Info("Инициализация: Обнаружен купюроприемник " + GetValidatorName());
			}
			else
			{
				// Пробуем другую скорость на случай неудачного завершения предыдущей инициализации
				CloseSerialPort();

				if (TryOpenPort(19200) == false) return EventType.InitBillValidatorPortNotOpen;
				if (ProcessResetCommand()
				 && ProcessPollCommand()
				 && ProcessIdentificationCommand())
				{
					Logs.BillValidator.Info("Инициализация: Обнаружен купюроприемник " + GetValidatorName());
				}
				else return _lastState;
			}
			
			//поток простушиванипя купюроприемника
			Thread thread = new Thread(BillListenerThread)
			{
				Name = Thread.CurrentThread.Name + "/t_192",
				IsBackground = true,
				Priority = ThreadPriority.BelowNormal
			};

			(validatorThread = thread).Start();

			// On success _lastState holds whatever the last status translation set, so the caller
			// gets the device state seen during the init poll, not a fixed success code.
			return _lastState;
		}

		/// <summary>
		/// Метод для потока, прослушивающий купюроприемник.
		/// </summary>
		private void ListenForBills()
		{
			// Denominations and inhibit are set again at each start of receiving, and stale bytes
			// are then dropped from the input buffer, so an old reply is not read as the answer to
			// the first poll.
			SetBillAcceptance();
			serialPort.DiscardInBuffer();

			Logs.BillValidator.Payment("Начат приём купюр --------------------------------------");
			bool waitForAnswer = false;
			try
			{
				//---------------------------------------------------
				Logs.BillValidator.ResetRepeatingMessage(ValidatorRepeatingMessage.StatusRequest);
				//1 если link не готов прекращаем прием
				if (NotReadyReceiveBill()) { return; }
				//----------------------------------------------------

				Thread.Sleep(20);

				while (validatorActionType == ActionType.ReceivingBills && validatorThreadStop == false)
				{
					while (_paused)
					{
						Thread.Sleep(1000);
					}
					//2
					//дадим порту отдохнуть
					Thread.Sleep(10);
					//запрос состояния
					byte[] pollCommandResult = ProcessPollStatusCommand();
					//проверим не идет ли инкассация
					if (pollCommandResult != null && pollCommandResult[2] == Protocol.StackerRemove)
					{
						Logs.BillValidator.Warning("Приём купюр: Началась инкассация во время приема купюр");
						Status.ChangeCassetteStatus(CasseteStatus.OutOfPosition);
						// Here BillReceive is invoked with no null check, unlike BillErrors; it is
						// expected to have been set by StartReceiveBills.
						BillReceive.Invoke(BillReceivingMessage.Incassation);
						return;
					}
					//проверим не переполнена ли касета
					if (pollCommandResult != null && pollCommandResult[2] == Protocol.StackerFull)
					{
						Logs.BillValidator.Warning("Приём купюр: Кассета переполнена");
						Status.ChangeCassetteStatus(CasseteStatus.Full);
						return;
					}
					//3
					//Купюра была вставлена
					if (pollCommandResult != null && pollCommandResult[2] == Protocol.Escrow)
					{
						int nominal = GetNominal(pollCommandResult);

						Logs.BillValidator.Payment("Приём купюр: Вставлена купюра номиналом " + nominal);

						// запрашиваем нужность купюры
						if (BillValidating(BillAccept.BankNote(nominal), string.Empty))
						{
							//дадим двойное время на подготовку купюроприемника, что бы вернул/принял
							Thread.Sleep(10);
							// Once the stack command is sent, waitForAnswer is set; if the loop is
							// left before the note is credited, the finally block polls once more
							// and reports UnExceptedError, so the caller learns of a note that may
							// have been taken.
							byte[] answerStack = DoCommand(StackCommand, null);
							Logs.BillValidator.Payment("Приём купюр: Дана команда на укладку купюры номиналом " + nominal);
							waitForAnswer = true;
							if (validatorThreadStop == false && answerStack != null && answerStack[2] == Protocol.CommandSuccess)
							{
								if (!BillStacked(nominal))
								{
									return;
								}

								if (!validatorThreadStop)
								{
									BillReceive.Invoke(BillAccept.BankNote(nominal));
									waitForAnswer = false;
									Logs.BillValidator.Payment("Приём купюр: Уложена купюра номиналом " + nominal);
									// The OK confirmation goes out only after the note has been
									// credited through BillReceive, so a failure while reporting
									// leaves the device unacknowledged.
									CashMessage.SendOKConfirm(serialPort);
								}
							}
						}
						else
						{
							RejectingCause = "#користувальницьке налаштування чи показ важливого сповіщення";
							Thread.Sleep(10);
							Logs.BillValidator.Payment("Приём купюр: Возвращаем купюру номиналом " + nominal);
							DoCommand(ReturnCommand, null);
							Thread.Sleep(10);
						}
					}

					//3.1 может случится если при запросе на команду, что купюра вставлена что-то пошло не так
					if (pollCommandResult != null && pollCommandResult[2] == Protocol.BillJam)
					{
						// A jam stops the listener thread itself, not only receiving; Init has to
						// be run again to restart polling.
						validatorThreadStop = true;
						validatorThread = null;
						BillErrors?.Invoke(true);
						return;
					}

					Thread.Sleep(10);
				}
				//Прием купюр закончился
			}
			catch (Exception e)
			{
				BillErrors?.Invoke(true);
				Logs.BillValidator.Error("Приём купюр: Произошла ошибка " + e);
			}
			finally
			{
				// Whatever way the method ends, the thread falls back to status refreshing, so the
				// outer loop does not call ListenForBills again at once.
				validatorActionType = ActionType.RefreshingStatus;
				if (waitForAnswer)
				{
					//3.1 купюра было отложена ждем несколько секунд
					Thread.Sleep(150);

					byte[] statusPollResult = ProcessPollStatusCommand();
					// возможен 21 - сигнал положительного решения
					if (statusPollResult != null && statusPollResult.Length >= 3 && statusPollResult[2] == Protocol.BillValid)
					{
						Thread.Sleep(150);
						CashMessage.SendOKConfirm(serialPort);
						Thread.Sleep(150);
					}

					//если все еще купюра отложена, вызываем ошибку
					ValidatorLog.WriteRepeatingPayment("Приём купюр: Получено состояние \"" + AnswerTranslator.CommandAnswerTranslate(statusPollResult, out string comment, out _lastState)?.ToString() + "\"",
						ValidatorRepeatingMessage.StatusRequest);
					if (string.IsNullOrEmpty(RejectingCause) && !string.IsNullOrEmpty(comment)) RejectingCause = comment;
					BillReceive.Invoke((BillReceivingMessage.UnExceptedError));
				}
				Logs.BillValidator.Info("Прием купюр остановлен ------------------------------------");
			}
		}

		private bool NotReadyReceiveBill()
		{
			//ждем переключения, таймаут хардварный от купюроприемника
			Thread.Sleep(500);
			if (_isReceiveBills == false) return true;
			//1.1
			//проверяем link (получен ли от терминала ACK)
			byte[] pollCommandResult = ProcessPollStatusCommand();
			// Only the idling or accepting states count as ready; any other reply, including no
			// reply, stops receiving and reports an error.
			if (pollCommandResult != null && (pollCommandResult[2] == IdlingState || pollCommandResult[2] == Protocol.Accepting))
			{
				return false;
			}

			// остановим прием купюр иначе будет подавляться информация об ошибке
			StopReceiveBills();
			Logs.BillValidator.Debug("Не готов принимать деньги {0}.", ByteArrayConvertor.ToHexString(pollCommandResult));
			ValidatorLog.WriteRepeatingPayment("Приём купюр: Получено состояние \"" + TransformAndUpdateStatus(pollCommandResult) + "\"",
				ValidatorRepeatingMessage.StatusRequest);
			//если не нашли ничего вызываем байл ресивинг ошибки
			BillErrors?.Invoke(true);
			BillReceive?.Invoke(BillReceivingMessage.UnExceptedError);
			return true;
		}

		/// <summary>
		/// Обрабатывает команду Идентификация
		/// </summary>
		/// <returns></returns>
		private bool ProcessIdentificationCommand()
		{
			bool result = false;
			try
			{
				Logs.BillValidator.Info("Инициализация: Посылаем команду \"Идентификация\" (Identification 0x88)");
				byte[] identificationData = DoCommand(Protocol.Identification, null);

				//Проверка результата операции
				//0 - байт адреса, 1 - байт длины, 2 - байт ответа
				if (identificationData[2] == Protocol.CommandDeny || identificationData.Length < 39)
				{
					Logs.BillValidator.Warning("Инициализация: Получен неверный ответ на команду \"Идентификация\" (Identification 0x88)");
					_lastState = EventType.InitBillValidatorUnexpectedAnswer;
					return false;
				}

				//3 - байт на тип валидатора в ответе
				int count = Encoding.ASCII.GetDecoder().GetCharCount(identificationData, 3, 36);
				char[] model = new char[count];
				Encoding.ASCII.GetDecoder().GetChars(identificationData, 3, 36, model, 0, true);
				_model = new string(model);
				
				Logs.BillValidator.Info("Инициализация: Модель купюроприемника \"" + _model + "\"");
				result = true;
			}
			catch (Exception ex)
			{
				Logs.BillValidator.Error("Инициализация: Произошла ошибка {0}.", ex);
				_lastState = EventType.InitBillValidatorUnexpectedAnswer;
			}
			return result;
		}

		/// <summary>
		/// Обрабатывает команду Опрос (посылает, проверяет и отсылает подтверждение)
		/// </summary>
		/// <returns></returns>
		private bool ProcessPollCommand()
		{
			bool result = false;
			try
			{
				// Because the counter is decremented before it is checked, there are at most two
				// polls for the InitializeState reply, not three.
				int count = 3;
				while (true)
				{
					count--;
					if (count == 0)
					{
						Logs.BillValidator.Error(
							"Инициализация: Неправильное состояние после выполнения команды \"Сброс\" (Reset 0x34). Должно быть \"Инициализация\" (Initialize 0x1B)");
						_lastState = EventType.InitBillValidatorUnexpectedAnswer;
						return false;
					}
					Logs.BillValidator.Info("Инициализация: Посылаем команду \"Опрос состояния\" (Poll 0x11)");
					byte[] pollData = DoCommand(Protocol.StatusRequest, null);
					TransformAndUpdateStatus(pollData);

					//0 - байт адреса, 1 - байт длины, 2 - байт ответа
					if (pollData[2] == Protocol.InitializeState)
					{
						break;
					}
					// A BillValid left pending from before the reset is acknowledged, so the
					// device can move on toward the initialize state.
					if (pollData[2] == Protocol.BillValid) //Если все хорошо
					{
						Thread.Sleep(150);
						CashMessage.SendOKConfirm(serialPort);
						Thread.Sleep(150);
					}
					else if (pollData[2] == Protocol.BillAccepted) //Нажали на купюроприемнике кнопку сброса
					{
						Thread.Sleep(1000);
					}
				}
				Thread.Sleep(150);
				result = true;
			}
			catch (Exception ex)
			{
				Logs.BillValidator.Error("Инициализация: Произошла ошибка {0}.", ex);
				_lastState = EventType.InitBillValidatorUnexpectedAnswer;
			}
			return result;
		}

		/// <summary>
		/// Обрабатывает команду Опрос (посылает, проверяет и отсылает подтверждение)
		/// </summary>
		/// <returns></returns>
		private byte[] ProcessPollStatusCommand()
		{
			byte[] result = DoCommand(Protocol.StatusRequest, null);
			ValidatorLog.WriteRepeatingPayment("Приём купюр: Получено состояние \"" + TransformAndUpdateStatus(result) + "\"", ValidatorRepeatingMessage.StatusRequest);
			return result;
		}

		/// <summary>
		/// Обрабатывает команду Сброс
		/// </summary>
		/// <returns></returns>
		private bool ProcessResetCommand()
		{
			Logs.BillValidator.Info("Инициализация: Посылаем команду Сброс (Reset 0x40)");
			byte[] resetData = DoCommand(Protocol.Reset, null, 100);

			//Проверка результата операции
			//0 - байт адреса, 1 - байт длины, 2 - байт ответа
			if (resetData == null)
			{
				Logs.BillValidator.Error("Инициализация: Не получен ответ от купюроприемника. Купюроприемник неисправен или не подключен к порту " + billPort);
				_lastState = EventType.InitBillValidatorPortError;
				return false;
			}
			// A reply counts as success only when it has at least 3 bytes and its status byte is
			// CommandSuccess.
			if (resetData.Length < 3 || resetData[2] != Protocol.CommandSuccess)
			{
				Logs.BillValidator.Error("Инициализация: Получен не верный ответ на команду Сброс (Reset 0x40)");
				_lastState = EventType.InitBillValidatorUnexpectedAnswer;
				return false;
			}
			Thread.Sleep(150);
			return true;
		}

		/// <summary>
		/// Включение приема купюр.
		/// </summary>
		private void SetBillAcceptance()
		{
			//отключаем все номиналы
			DoCommand(Protocol.EnableDenomination, new byte[2]);
			DoCommand(Protocol.SecurityDenomination, new byte[2]);
			DoCommand(Protocol.SetOptions, new byte[] { 0xFF, 0x00 });

			//включаем BILL ACCEPTOR
			DoCommand(Protocol.SetInhibit, new byte[1]);
			ProcessPollStatusCommand();
		}

		#endregion

		#region Public Functions

		/// <summary>
		/// Включить прием купюр.
		/// </summary>
		/// <param name="aBillReceiveEventHandler">Делегат вызываемый при приеме.</param>
		/// <param name="aBillValidatingEventHandler">Метод, решающий, принимать ли вставленную купюру</param>
		/// <param name="aBillErrorsEventHandler">Метод, вызываемый при ошибке купюроприемника</param>
		/// <returns>Возвращает результат выполнения операции</returns>
		public override bool StartReceiveBills(BillReceivedEventHandler aBillReceiveEventHandler, Func<BillAccept, string, bool> aBillValidatingEventHandler, BillErrorsEventHandler aBillErrorsEventHandler)
		{
			if (validatorThread == null)
			{
				Logs.BillValidator.Error("Невозможно начать прием купюр, т.к. поток приема купюр не создан. Возможно купюроприемник не был инициализирован");
				return false;
			}

			_paused = false;
			_isReceiveBills = true;

			BillReceive = aBillReceiveEventHandler;
			BillValidating = aBillValidatingEventHandler;
			BillErrors = aBillErrorsEventHandler;
			validatorActionType = ActionType.ReceivingBills;
			// The one-second sleep gives the listener thread, polling every 50 ms, time to pick up
			// the new action type before the caller goes on.
			Thread.Sleep(1000);
			return true;
		}

		/// <summary>
		/// Выключить прием купюр.
		/// </summary>
		/// <returns>Возвращает результат выполнения операции</returns>
		public override bool StopReceiveBills()
		{
			_isReceiveBills = false;
			DoCommand(Protocol.SetInhibit, new byte[] { 0x01 });
			validatorActionType = ActionType.RefreshingStatus;
			return true;
		}

		/// <summary>
		/// Превращаем результат возращенный валидатором в понятный вид
		/// и обновляем статус возвращаемый валидатором
		/// </summary>
		/// <param name="cmdres">comand result / результат выполнения комадны</param>
		/// <returns>Сообщение о результат выполнения операции</returns>
		private string TransformAndUpdateStatus(byte[] cmdres)
		{
			//Обновляем состояние купюроприемника.
			ValidatorStatus strstatus = AnswerTranslator.CommandAnswerTranslate(cmdres, out string comment, out _lastState);

			// RejectingCause keeps the first non-empty comment until a status reply is processed.
			// A return status passes it to BillValidating together with a zero coin as the
			// rejection reason, and it is then always cleared.
			if (string.IsNullOrEmpty(RejectingCause) && !string.IsNullOrEmpty(comment)) RejectingCause = comment;

			Status.ChangeStatus(strstatus);
			if (strstatus.Message.Contains("Возврат купюры") && BillValidating != null) BillValidating(BillAccept.Coin(0), RejectingCause);
			RejectingCause = null;
			return strstatus.Message;
		}

		/// <summary>
		/// Проверяет что поток закрыт
		/// </summary>
		/// <returns></returns>
		private static bool TryCloseExistingThread()
		{
			if (validatorThread != null)
			{
				validatorThreadStop = true;
				if (!validatorThread.Join(2000))
				{
					// Interrupting is the last resort after a two-second join (a paused or sleeping
					// listener ends through its catch). If the thread still has not ended after
					// five more seconds, the reference is dropped anyway and false is returned.
					validatorThread.Interrupt();
					if (!validatorThread.Join(5000))
					{
						validatorThread = null;
						return false; //Нечего не сделать ...
					}

					Logs.BillValidator.Info("Инициализация: поток приема купюр прерван по команде Interrupt.");
				}
				validatorThread = null;
			}
			return true;
		}

		private bool TryOpenPort(int speed)
		{
			try
			{
				if (serialPort != null)
				{
					if (serialPort.IsOpen)
					{
						// An open port is closed and dropped before a new one is made, and the
						// pause gives the OS time to release the device. A port that exists but is
						// closed is replaced without being closed first.
						serialPort.Close();
						serialPort = null;
						Thread.Sleep(500);
					}
				}

				//инициализация порта
				var aSerialPort = new SerialPort(billPort, speed, Parity.Even)
				{
					ReadTimeout = 200,
					WriteTimeout = 200
				};

				serialPort = aSerialPort;
				serialPort.Open();
				Thread.Sleep(500);
			}
			catch (UnauthorizedAccessException ex)
			{
				Logs.BillValidator.Error("Инициализация: Ошибка открытия порта купюроприемника {0}. {1}", billPort, ex);
				// When access to the port is denied while running as root, only a reboot of the
				// terminal is tried, because a permission change cannot help in that case.
				if (Environment.UserName == "root")
				{
					serialPort = null;
					Logs.Main.Info("Перезагружаем терминал из-за проблем с открытием порта купюроприемника");
					Manager.Reboot();
				}

				return false;
			}
			catch (Exception ex)
			{
				Logs.BillValidator.Error("Инициализация: Ошибка открытия порта купюроприемника {0}. {1}", billPort, ex);
				serialPort = null;
				return false;
			}
			return true;
		}
		#endregion

		#region Properties

		public override string Port
		{
			get
			{
				// An empty string means no port is open, for example after a failed open.
				if (serialPort == null) return string.Empty;
				return serialPort.PortName;
			}
		}

		#endregion
	}
}
