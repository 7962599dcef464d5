namespace Terminal.Entities
{
	 /// <summary>
	 /// Picks the rule used to decide that two devices are the same.
	 /// </summary>
	 public enum DeviceComparator
	 {
		  /// <summary> На каком порту подключенно </summary>
		  Port = 0,

		  /// <summary> По производителю и модели </summary>
		  Model = 1,

		  /// <summary> Используя уникальный идентификатор устройства </summary>
		  IMEI = 2,

		  // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
		  TextValueFromPort = Model,
		  SerialNumber = IMEI,
	 }
}
