namespace Terminal.Providers.Network
{
    /// <summary>
    /// Команды, которых нет в CommandType (выполняются на терминале, но сервер их не шлёт).
    /// Значения продолжают нумерацию CommandType и не пересекаются с ней.
    /// </summary>
    public enum CommandName : byte
    {
        RunRescuer = 54,
        PrintAnFooOtherEncashment = 55,
    }
}
