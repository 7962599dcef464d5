/*
 * Keeps terminal events in the SQLite Event table, one row per event with an Id and a JSON Body,
 * through the shared SQLiteDbProvider. Load rebuilds events from that JSON and deletes rows that
 * are over seven days old or fail to parse. It also hands values that look like JSON objects to
 * CastValue, which turns them back into typed objects. Store overwrites a row that already has the
 * event's Id and otherwise inserts, except that Bug1001 events are merged by message and some
 * types keep one row per type. Both of those paths call Load, so Load's deletes and CastValue's
 * own bug reports can run in the middle of a Store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Data.Sqlite;
using System.Data;
using Terminal.Entities;
using Newtonsoft.Json;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    public class EventStorage : IStorage<Event>
    {
        private SQLiteDbProvider _databaseProvider;

        public EventStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        /// <summary>
        /// True only while CastValue's default branch runs its own Store of a Bug1001 report; it
        /// stops that nested work from starting a second report.
        /// </summary>
        private bool _reportingMissingCast;

        public IEnumerable<Event> Load()
        {
			// Reads every row; Body holds the whole event as JSON and Id is the key that Remove
			// and Store match on.
			string sqlLoadEvents = "SELECT * FROM Event";
			DataTable storageData = _databaseProvider.GetTable(sqlLoadEvents);

			List<Event> result = new List<Event>();
			foreach (DataRow eventItem in storageData.Rows)
			{
				try
				{
					Event @event = JsonConvert.DeserializeObject<Event>(eventItem["Body"].ToString());
					// The Id column overrides any ID carried in the JSON, so the returned event's
					// ID always matches its row for later Remove or update calls.
					@event.ID = Convert.ToUInt64(eventItem["Id"]);
					// An event whose Date parses to more than seven days before now is deleted and
					// not returned: one dated eight days ago is removed, one dated six days ago is
					// kept. A Date that fails to parse throws into the catch below.
					if (DateTime.Parse(@event.Date).AddDays(7) < DateTime.Now)
						Remove(Convert.ToUInt64(eventItem["Id"]));
					else
					{
						// A Value containing '{' is taken as serialized object JSON; CastValue
						// replaces it with a typed object and may delete the row, but the event is
						// still added to this result.
						if (@event.Value != null && @event.Value.ToString().Contains('{'))
							CastValue(@event);
						result.Add(@event);
					}
				}
				catch (Exception ex)
				{
					// Any failure on a row, such as bad JSON or an unparsable date, deletes that
					// row, so one bad record is dropped and the remaining rows still load.
					ulong eventId = Convert.ToUInt64(eventItem["Id"]);
					Logs.DataBase.Error("Не удалось загрузить из базы событие. EXCEPTION: {0}", ex.Message);
					Remove(eventId);
				}
			}
            // The count covers only returned events, not rows deleted during this load.
            Logs.DataBase.Info("Из таблицы <Event> извлечено {0} событий", result.Count);
            return result;
        }

        public void Store(Event eventStruct)
        {
            Event editedEvent;
            if ((eventStruct.Value as string) != null || (eventStruct.Value as int?) != null || (eventStruct.Value as long?) != null || (eventStruct.Value as ulong?) != null)
                editedEvent = eventStruct;
            else
            {
                string json = JsonConvert.SerializeObject(eventStruct.Value);
                editedEvent = eventStruct.Clone();
                editedEvent.Value = json;
            }

            // Body is the whole event serialized as JSON, the form Load deserializes.
            string value = JsonConvert.SerializeObject(eventStruct);

            // A row with the same Id is overwritten in place whatever the event type; the type
            // rules in the switch below apply only to Ids not yet stored.
            string sql = string.Format("SELECT Count(*) FROM Event WHERE Id = {0}", eventStruct.ID);
            if (Convert.ToInt64(_databaseProvider.ScalarQuery(sql)) > 0)
            {
                sql = string.Format("UPDATE Event SET Body = @param1 WHERE Id = {0}", eventStruct.ID);
                SqliteParameter parameter = new SqliteParameter("@param1", value);

                long result = _databaseProvider.UpdateInsert(sql, parameter);
                if (result > 0)
                    Logs.DataBase.Info("В таблице <Event> изменена строка с идентификатором {0}, {1}", eventStruct.ID, eventStruct.Type);
            }
            else
            {
                switch (eventStruct.Type)
                {
                    // These types always get a new row keyed by the event's own ID, the same as
                    // the default case.
                    case EventType.ValidateCheck2003:
                    case EventType.ValidateBanknote2004:
                    case EventType.PayQrExpired2008:
                    case EventType.PrinterIsNotPrinting2505:
                    case EventType.CardreaderKomplektIsOut2601:
                    case EventType.CardreaderWasteboxIsFull2602:
                        {
                            sql = string.Format("INSERT INTO Event (Id, Body) VALUES({0}, @param1)", eventStruct.ID);
                            SqliteParameter parameter = new SqliteParameter("@param1", value);

                            long result = _databaseProvider.UpdateInsert(sql, parameter);
                            if (result > 0)
                                Logs.DataBase.Info("В таблицу <Event> вставлена строка с идентификатором {0} {1}", eventStruct.ID, eventStruct.Type);
                        }
                        break;
                    // Bug reports are merged by message: an existing Bug1001 row with the same
                    // Message receives the new body under its old Id, and no new row is added.
                    case EventType.Bug1001:
                        bool isExists = false;
                        try
                        {
                            Event[] events = Load().ToArray();
                            for (int i = 0; i < events.Length; i++)
                            {
                                if (events[i].Type == EventType.Bug1001)
                                {
                                    Bug bug = null;
                                    try
                                    {
                                        // A value that is still a JSON string or another type
                                        // fails this cast, and that row is deleted as unreadable.
                                        bug = (Bug)events[i].Value;
                                    }
                                    catch (Exception ex)
                                    {
                                        Logs.AppError.Warning(ex.ToString());
                                        Remove(events[i].ID);
                                        continue;
                                    }
                                    if (bug == null)
                                    {
                                        Remove(events[i].ID);
                                        continue;
                                    }
                                    else if (bug.Message == (eventStruct.Value as Bug).Message)
                                    {
                                        isExists = true;
                                        sql = string.Format("UPDATE Event SET Body = @param1 WHERE Id = {0}", events[i].ID);
                                        SqliteParameter parameter = new SqliteParameter("@param1", value);

                                        long result = _databaseProvider.UpdateInsert(sql, parameter);
                                        if (result > 0)
                                            Logs.DataBase.Info("В таблице <Event> изменена строка с идентификатором {0}, {1}", events[i].ID, events[i].Type);
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.DataBase.Error(ex.ToString());
                            // Any exception in the search, including one thrown by Load or by the
                            // message comparison, counts as found, so nothing is inserted after an
                            // error.
                            isExists = true;
                        }

                        if (!isExists)
                        {
                            sql = string.Format("INSERT INTO Event (Id, Body) VALUES({0}, @param1)", eventStruct.ID);
                            SqliteParameter parameter = new SqliteParameter("@param1", value);

                            long result = _databaseProvider.UpdateInsert(sql, parameter);
                            if (result > 0)
                                Logs.DataBase.Info("В таблицу <Event> вставлена строка с идентификатором {0} {1}", eventStruct.ID, eventStruct.Type);
                        }
                        break;
                    // These types keep a single row per type: the first stored row of the same
                    // type gets the new body and keeps its old Id.
                    case EventType.SoftwareTerminalChanged3102:
                    case EventType.SoftwareAgentChanged3103:
                    case EventType.SoftwareApplicationChanged3109:
                    case EventType.CommandReceive2002:
                    case EventType.IncassInceptionFailed2011:
                    case EventType.IncassShouldStart2012:
                    case EventType.ModemState2501:
                    case EventType.HardwareChanged3501:
                    case EventType.HardwareReportSent3502:
                        {
                            // When no row of this type exists yet, the event is inserted as a new
                            // row, as other types are.
                            bool isStored = false;
                            Event[] events = Load().ToArray();
                            for (int i = 0; i < events.Length; i++)
                            {
                                if (events[i].Type == eventStruct.Type)
                                {
                                    isStored = true;
                                    sql = string.Format("UPDATE Event SET Body = @param1 WHERE Id = {0}", events[i].ID);
                                    SqliteParameter parameter = new SqliteParameter("@param1", value);

                                    long result = _databaseProvider.UpdateInsert(sql, parameter);
                                    if (result > 0)
                                        Logs.DataBase.Info("В таблице <Event> изменена строка с идентификатором {0}, {1}", events[i].ID, events[i].Type);
                                    break;
                                }
                            }
                            if (!isStored)
                                goto default;
                        }
                        break;
                    default:
                        {
                            sql = string.Format("INSERT INTO Event (Id, Body) VALUES({0}, @param1)", eventStruct.ID);
                            SqliteParameter parameter = new SqliteParameter("@param1", value);

                            long result = _databaseProvider.UpdateInsert(sql, parameter);
                            if (result > 0)
                                Logs.DataBase.Info("В таблицу <Event> вставлена строка с идентификатором {0} {1}", eventStruct.ID, eventStruct.Type);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Deletes by the Id column; an Id with no row deletes nothing and logs nothing.
        /// </summary>
        public void Remove(ulong ident)
        {
            string sql = string.Format("DELETE FROM Event WHERE Id = {0}", ident);
            long result = _databaseProvider.DeleteQuery(sql);
            if (result > 0)
                Logs.DataBase.Info("Из таблицы <Event> удалено событие с идентификатором {0}", ident);
        }

        /// <summary>
        /// The log line reports the number of rows deleted, and only when at least one was.
        /// </summary>
        public void RemoveAll()
        {
            string sql = "DELETE FROM Event";
            long result = _databaseProvider.DeleteQuery(sql);
            if (result > 0)
                Logs.DataBase.Info("Из таблицы <Event> удалено {0} событий", result);
        }

		public void Remove(ulong id, int state)
		{
		}

        /// <summary>
        /// Replaces the JSON string in Value, in place on the passed event, with the object type
        /// chosen from Event.Type; for example a ModemState2501 value becomes a ModemState array.
        /// </summary>
        private void CastValue(Event @event)
		{
			try
			{
				switch (@event.Type)
				{
					case EventType.HardwareParametrs600:
						@event.Value = JsonConvert.DeserializeObject<HardwareCpu>(@event.Value.ToString());
						break;
					case EventType.CommandReceive2002:
						@event.Value = JsonConvert.DeserializeObject<ConnectInfo>(@event.Value.ToString());
						break;
					case EventType.Bug1001:
						@event.Value = JsonConvert.DeserializeObject<Bug>(@event.Value.ToString());
						break;
					case EventType.FailCheckContract2056:
						@event.Value = JsonConvert.DeserializeObject<FailedCheckContract>(@event.Value.ToString());
						break;
					case EventType.TerminalCommandAnswerReceived3509:
						@event.Value = JsonConvert.DeserializeObject<CommandAnswer>(@event.Value.ToString());
						break;
					case EventType.ModemState2501:
						@event.Value = JsonConvert.DeserializeObject<ModemState[]>(@event.Value.ToString());
						break;
					case EventType.HardwareChanged3501:
						@event.Value = JsonConvert.DeserializeObject<Entities.Hardware>(@event.Value.ToString());
						break;
					case EventType.HardwareReportSent3502:
						@event.Value = JsonConvert.DeserializeObject<HardwareResource>(@event.Value.ToString());
						break;
					// Types with no mapping keep Value as the string, and a Bug1001 event
					// describing the missing cast is stored instead, stamped with the current time
					// and the entry assembly's version.
					default:
						Bug bug = new Bug()
						{
							Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
							Report = "Missing implementation of cast to type " + @event.Type.ToString(),
							SoftwareVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()
						};
						Event bugEvent = new Event(0)
						{
							Creator = EventCreator.Terminal,
							Type = EventType.Bug1001,
							Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
							Value = bug
						};
						// Stores through the Bug1001 branch, which runs Load again; that Load
						// meets the same event, so it does not report it a second time.
						if (_reportingMissingCast)
							break;
						_reportingMissingCast = true;
						try
						{
							this.Store(bugEvent);
						}
						finally
						{
							// Reset in finally, so a Store that throws does not leave reporting
							// switched off for later loads.
							_reportingMissingCast = false;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				// On a deserialization failure the stored row is deleted and Value keeps its
				// original string.
				Logs.AppError.Warning(ex.ToString());
				Remove(@event.ID);
				return;
			}
			// A value that deserializes to null also has its row deleted.
			if (@event.Value == null)
				Remove(@event.ID);
		}
    }
}
