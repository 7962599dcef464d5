/*
 * Translates a raw ID003 bill-validator response into a ValidatorStatus and two out values: a
 * short rejection reason and an EventType for the caller's state. The status byte is read at index
 * 2. For Rejecting (0x17) and Failure (0x49), the byte at index 3 selects a sub-reason. Each
 * branch picks a severity (Info, Warning, Error or Critical), a numeric code packed from the
 * status bytes, and a text that names the hex value. An unrecognised status byte, input that is
 * too short, or an exception all end as Info with code 0 and the text "Неопределен".
 */
using System;
using Terminal.Entities;
using Terminal.ManagerApplication;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.BillValidator.ID003
{
    /// <summary>
    /// Holds only a static method and keeps no state, so callers never create an instance.
    /// </summary>
    internal class AnswerTranslator
    {
        /// <summary>
        /// A pure lookup with no I/O apart from the debug log on exceptions. The returned code
        /// comes from BitConverter.ToUInt32 over four bytes. On a little-endian machine, byte 2 of
        /// the response becomes the low byte and byte 3 (when used) the next one. For example,
        /// Rejecting 0x17 with sub-reason 0x71 gives 0x7117 = 28951, while Idling 0x11 alone gives
        /// 17.
        /// </summary>
        internal static ValidatorStatus CommandAnswerTranslate(byte[] cmdres, out string forCause, out EventType lastState)
        {
            // Out parameters must be assigned on every path, the catch path included. The reason
            // stays empty unless a Rejecting sub-reason sets it.
            forCause = string.Empty;
            // Initializing is the default reported state. Only the stacker, jam, failure and
            // communication codes below change it, so all normal acceptance states report
            // Initializing.
            lastState = EventType.Initializing;
            try
            {
                // At least three bytes are needed because the status byte is read at index 2. Null
                // or shorter input skips the switch and yields the undefined status at the end.
                if (cmdres != null && cmdres.Length > 2)
                {
                    // Every case returns directly, so no case falls through into another.
                    switch (cmdres[2])
                    {
                        //Disabled 0x0A
                        case 0x0A:
                            // Single-byte codes leave the three upper bytes zero, so the numeric
                            // code equals the status byte; here 0x0A gives 10.
                            return ValidatorStatus.Info(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Отключен прием купюр (Disabled 0x0A)");

                        //Idling 0x11
                        case 0x11:
                            return ValidatorStatus.Info(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Готов к приему купюр (Idling 0x11)");

                        //Accepting 0x12
                        case 0x12:
                            return ValidatorStatus.Info(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Определяется купюра (Accepting 0x12)");

                        //Escrow 0x13
                        case 0x13:
                            // Escrow, like Accepting, Stacking, Vend valid and Stacked, is Info
                            // only. These cases touch neither forCause nor lastState, so during a
                            // normal acceptance lastState stays Initializing.
                            return ValidatorStatus.Info(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Купюра находится в положении депонирования (Escrow 0x13)");

                        //Stacking 0x14
                        case 0x14:
                            return ValidatorStatus.Info(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Укладывается купюра (Stacking 0x14)");

                        //Vend valid 0x15
                        case 0x15:
                            return ValidatorStatus.Info(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Подтверждение укладки купюры (Vend valid 0x15)");

                        //Stacked 0x16
                        case 0x16:
                            return ValidatorStatus.Info(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Купюра уложена (Stacked 0x16)");

                        //Rejecting 0x17
                        case 0x17:
                            // The sub-reason byte is read only when the response carries a fourth
                            // byte.
                            if (cmdres.Length > 3)
                            {
                                switch (cmdres[3])
                                {
                                    //Insertion 0x71
                                    case 0x71:
                                        forCause = "Неправильно вставлена";
                                        // Rejections are Warnings and also fill forCause, which
                                        // gives the caller a readable reason for the note being
                                        // given back.
                                        return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Возврат купюры. Неправильно вставлена(Rejecting 0x17, 0x71)");

                                    //Magnetic 0x72
                                    case 0x72:
                                        forCause = "Не прошла проверка магнитной полосы";
                                        return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Возврат купюры. Не прошла проверка магнитной полосы (Rejecting 0x17, 0x72)");

                                    //Head remove 0x73
                                    case 0x73:
                                        forCause = "Другая купюра находится в голове";
                                        return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Возврат купюры. Другая купюра находится в голове (Rejecting 0x17, 0x73)");

                                    //Multiplying 0x74
                                    case 0x74:
                                        // Multiplying is the one listed rejection sub-reason that
                                        // leaves forCause empty.
                                        return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Возврат купюры. Несколько купюр вставлено (Rejecting 0x17, 0x74)");

                                    //Conveying 0x75
                                    case 0x75:
                                        forCause = "Ошибка конвейера";
                                        return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Возврат купюры. Ошибка конвейера (Rejecting 0x17, 0x75)");

                                    //Identification 0x76
                                    case 0x76:
                                        forCause = "Ошибка идентификации";
                                        return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Возврат купюры. Ошибка идентификации (Rejecting 0x17, 0x76)");

                                    //Pattern 0x77
                                    case 0x77:
                                        forCause = "Ошибка сверки с оптическим первым шаблоном";
                                        return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Возврат купюры. Ошибка сверки с оптическим шаблоном 1 (Rejecting 0x17, 0x67)");

                                    //Identification revision 0x78
                                    case 0x78:
                                        forCause = "Ошибка оптики";
                                        return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Возврат купюры. Ошибка оптики (Rejecting 0x17, 0x78)");

                                    //TimeOut 0x79
                                    case 0x79:
                                        forCause = "Вышел таймаут";
                                        return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Возврат купюры. Вышел таймаут (Rejecting 0x17, 0x79)");

                                    //FastFeed 0x7B   Fail
                                    case 0x7B:
                                        forCause = "Ошибка операции";
                                        return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Возврат купюры. Ошибка операции (Rejecting 0x17, 0x7B)");

                                    //Length 0x7D
                                    case 0x7D:
                                        forCause = "Ошибка длины";
                                        return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Возврат купюры. Ошибка длины (Rejecting 0x17, 0x7D)");

                                    //Pattern 0x7E
                                    case 0x7E:
                                        forCause = "Ошибка сверки с оптическим вторым шаблоном";
                                        return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Возврат купюры. Ошибка сверки с оптическим шаблоном 2 (Rejecting 0x17, 0x67)");
                                }
                            }
                            // Sub-reasons not listed above fall through to a plain Info status,
                            // and byte 3 is still packed into the second byte of the code.
                            return ValidatorStatus.Info(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Возврат купюры (Rejecting 0x17)");

                        //Returning 0x18
                        case 0x18:
                            return ValidatorStatus.Info(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Возврат купюры (Returning 0x18)");

                        //Holding 0x19
                        case 0x19:
                            return ValidatorStatus.Info(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Купюра задержана при приеме командой Hold (Holding 0x19)");

                        //Prohibition 0x1A
                        case 0x1A:
                            return ValidatorStatus.Info(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Прием купюр временно замедлен (Inhibit 0x1A)");

                        //Power up 0x40
                        case 0x40:
                            return ValidatorStatus.Info(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Только что подключено питание (Power up 0x40)");

                        //Power up with bill in acceptor 0x41
                        case 0x41:
                            // Power up with a note still in the acceptor or stacker is ranked
                            // Warning, unlike plain Power up 0x40, which is Info.
                            return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Подключено питание с купюрой в купюроприемнике (Power up with bill in acceptor 0x41)");

                        //Power up with bill in stacker 0x42
                        case 0x42:
                            return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Подключено питание с купюрой в укладчике (Power up with bill in stacker 0x42)");

                        //Stacker full 0x43
                        case 0x43:
                            // Stacker full is the only code ranked Error, and it reports
                            // CoinNearlyFull as the state.
                            lastState = EventType.CoinNearlyFull;
                            return ValidatorStatus.Error(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Кассета полна (Stacker full 0x43)");

                        //Stacker open 0x44
                        case 0x44:
                            // Stacker open is a Warning yet reports the CoinJammed state; the rank
                            // and the state are chosen independently in each case.
                            lastState = EventType.CoinJammed;
                            return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Кассета убрана или открыта (Stacker open (Stacker box remove) 0x44)");

                        //Jam in acceptor 0x45
                        case 0x45:
                            // Both jam codes (0x45 and 0x46) report Critical with the Jammed
                            // state.
                            lastState = EventType.Jammed;
                            return ValidatorStatus.Critical(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Купюра замята в приемном устройстве (Jam in acceptor 0x45)");

                        //Jam in stacker 0x46
                        case 0x46:
                            lastState = EventType.Jammed;
                            return ValidatorStatus.Critical(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Купюра замята при укладке (Jam in stacker 0x46)");

                        //Pause 0x47
                        case 0x47:
                            // Pause and Cheated are Warnings and leave lastState at Initializing.
                            return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Пауза, т.к. вставлена вторая купюра во время приема первой (Pause 0x47)");

                        //Cheated 0x48
                        case 0x48:
                            return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Обнаружена попытка мошеничества (Cheated 0x48)");

                        //Failure 0x49
                        case 0x49:
                            // NotConnected is set on entry, so a Failure with no known sub-reason
                            // reports that state. So do the ROM and memory sub-reasons, which do
                            // not overwrite it.
                            lastState = EventType.NotConnected;
                            if (cmdres.Length > 3)
                            {
                                switch (cmdres[3])
                                {
                                    //Stacker 0xA2
                                    case 0xA2:
                                        // Motor faults (0xA2, 0xA5, 0xA6) switch the state to
                                        // MalFunction.
                                        lastState = EventType.MalFunction;
                                        return ValidatorStatus.Critical(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Ошибка железа или настроек. Сбой укладывающего двигателя (Failure 0x49, 0xA2)");

                                    //Stepping 0xA5
                                    case 0xA5:
                                        lastState = EventType.MalFunction;
                                        return ValidatorStatus.Critical(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Ошибка железа или настроек. Сбой скорости протягивающего двигателя (Failure 0x49, 0xA5)");

                                    //Motor 0xA6
                                    case 0xA6:
                                        lastState = EventType.MalFunction;
                                        return ValidatorStatus.Critical(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Ошибка железа или настроек. Сбой протягивающего двигателя (Failure 0x49, 0xA6)");

                                    //VendX4 0xAB
                                    case 0xAB:
                                        // 0xAB is the only code that reports the NonRecoverable
                                        // state.
                                        lastState = EventType.NonRecoverable;
                                        return ValidatorStatus.Critical(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Ошибка железа или настроек. Кассета не готова (Failure 0x49, 0xAB)");

                                    //Head removed 0xAF
                                    case 0xAF:
                                        // 0xAF is the only code that reports CasseteIsOpen.
                                        lastState = EventType.CasseteIsOpen;
                                        return ValidatorStatus.Critical(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Ошибка железа или настроек. Голова купюроприемника снята (Failure 0x49, 0xAF)");

                                    //ROM 0xB0
                                    case 0xB0:
                                        // The ROM, option ROM, memory and program sub-reasons keep
                                        // the NotConnected state set on entry to this case.
                                        return ValidatorStatus.Critical(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Ошибка железа или настроек. Сбой загрузочной памяти (Failure 0x49, 0xB0)");

                                    //Option ROM 0xB1
                                    case 0xB1:
                                        return ValidatorStatus.Critical(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Ошибка железа или настроек. Сбой внешней памяти (Failure 0x49, 0xB1)");

                                    //Memory 0xB2
                                    case 0xB2:
                                        return ValidatorStatus.Critical(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Ошибка железа или настроек. Сбой памяти (Failure 0x49, 0xB2)");

                                    //Program 0xB3
                                    case 0xB3:
                                        return ValidatorStatus.Critical(BitConverter.ToUInt32(new[] { cmdres[2], cmdres[3], (byte)0x00, (byte)0x00 }, 0), "Ошибка железа или настроек. Сбой записи во внешнюю память (Failure 0x49, 0xB3)");
                                }
                            }
                            // A Failure with a missing or unknown sub-reason is Critical with only
                            // the status byte in the code, for example 0x49 = 73.
                            return ValidatorStatus.Critical(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Ошибка железа или настроек (Failure 0x49)");

                        //Communication error 0x4A
                        case 0x4A:
                            // Communication error and invalid command are only Warnings, but both
                            // report NotConnected.
                            lastState = EventType.NotConnected;
                            return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Ошибка связи (Communication error 0x4A)");

                        //Invalid command 0x4B
                        case 0x4B:
                            lastState = EventType.NotConnected;
                            return ValidatorStatus.Warning(BitConverter.ToUInt32(new[] { cmdres[2], (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Не верная команда (Invalid command 0x4B)");
                    }
                }
                // Reached for short or null input and for any status byte without a case; the
                // all-zero byte array gives code 0.
                return ValidatorStatus.Info(BitConverter.ToUInt32(new byte[] { 0x00, (byte)0x00, (byte)0x00, (byte)0x00 }, 0), "Неопределен");
            }
            catch (Exception e)
            {
                // An exception during translation is only logged at debug level. Execution then
                // falls to the undefined status below, and the out values keep whatever they held
                // when it was thrown.
                Logs.BillValidator.Debug("Ошибка при переводе ответа " + e);
            }
            // Gives the same result as the unrecognised-code path: Info with code 0.
            return ValidatorStatus.Info(0, "Неопределен");
        }
    }
}
