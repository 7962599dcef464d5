using System;
using System.Reflection;
using Terminal.Service.Loging;

namespace Terminal.Entities
{
    /// <summary>
    /// Отложеная задача.
    /// </summary>
    [Serializable]
    public class DepositionTask
    {
        /// <summary>
        /// Id задачи.
        /// </summary>
        public ulong Id { get; set; }

        /// <summary>
        /// Тип задачи.
        /// </summary>
        public TaskType Type { get; set; }

        /// <summary>
        /// Детерминирован идентификатор дял уникалищации задач разных типов
        /// </summary>
        public string Identificator { get; set; }

        /// <summary>
        /// Метод который надо выполнить.
        /// </summary>
        public MethodInfo _MethodInfo { get; set; }

        /// <summary>
        /// Объект на котором надо выполнить метод.
        /// </summary>
        public object _object { get; set; }

        /// <summary>
        /// Параметры, которые принемает метод.
        /// </summary>
        public object[] _params { get; set; }

        /// <summary>
        /// Создать DepositionTask.
        /// 
        /// Тип T - класс в котором лежит метод.
        /// </summary>
        /// <param name="classObject">- Объект класса где будет вызываться метод.</param>
        /// <param name="nameFunction">- Имя вызываемой функции.</param>
        /// <param name="param">- Параметры.</param>
        /// <param name="type">- Тип задачи.</param>
        /// <param name="identificator">Детерминирован идентификатор дял уникалищации задач разных типов</param>
        /// <returns></returns>
        public static DepositionTask CreateObject<T>(object classObject, string nameFunction, object[] param, TaskType type = TaskType.Other, string identificator = "")
        {
            // Every created deferred task is logged as a warning with its object and method name.
            Logs.Main.Warning("Отложеная задача. Класс: {0}, метод: {1}",
                              classObject, nameFunction);

            var newObj = new DepositionTask();
            // GetMethod searches by name only on T, so an overloaded name throws an ambiguity
            // error and an unknown name leaves _MethodInfo null.
            newObj._MethodInfo    = typeof(T).GetMethod(nameFunction);
            newObj._object        = classObject;
            newObj._params        = param;
            newObj.Type           = type;
            newObj.Identificator  = identificator;
            // Id comes from hashes of type, identificator, method name, object text and
            // parameters, so equal inputs give equal Ids, letting duplicate tasks be recognised.
            newObj.Id             = GetHashCode(type, identificator, nameFunction, param, classObject);
            return newObj;
        }

        /// <summary>
        /// Отложеная задача. 
        /// 
        /// Вызывает функцию.
        /// </summary>
        /// <returns></returns>
        public bool Invoke()
        {
            // The target method must return bool, otherwise the cast throws; exceptions from the
            // method arrive wrapped in TargetInvocationException.
            return (bool)_MethodInfo.Invoke(_object, _params);
        }

        /// <summary>
        /// Генерирует Id.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="identificator"></param>
        /// <param name="nameFucntion"></param>
        /// <param name="param"></param>
        /// <param name="classObject"></param>
        /// <returns></returns>
        private static uint GetHashCode(TaskType type, string identificator, string nameFucntion, object[] param, object classObject)
        {
            // identificator, nameFucntion and classObject must not be null, or this throws; XOR
            // means equal parts cancel, so two equal values contribute nothing.
            var id = type.GetHashCode() ^ StableHash(identificator) ^ StableHash(nameFucntion) ^ StableHash(classObject.ToString());
            // param must not be null; null elements are skipped, and long arrays are hashed by
            // content instead of by reference.
            foreach (var par in param)
            {
                if (par == null)
                    continue;
                else if (par is long[])
                {
                    var items = par as long[];
                    foreach (var it in items)
                        id ^= it.GetHashCode();
                }
                else
                    id ^= par is string s ? StableHash(s) : par.GetHashCode();
            }
            
            // The signed hash is reinterpreted as uint, so negative values map above 2147483647
            // and the Id never exceeds uint range.
            return (uint)id;
        }

        // string.GetHashCode differs per process on .NET, and the Id must stay the same after a restart.
        private static int StableHash(string s) { int h = 0; foreach (char c in s) h = h * 31 + c; return h; }
    }
}
