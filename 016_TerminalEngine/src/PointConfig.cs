/*
 * Stores point parameters in the shared settings storage and loads them back.
 */
using Terminal.Entities;
using Terminal.Providers.Storage;

namespace Terminal.Engine
{
    public class PointConfig
    {
        public PointConfig()
        {
        }
        /// <summary>
        /// сохранить параметры пункта
        /// </summary>
        /// <param name="ps"> "объект с параметрами пункта"</param>
        public void SavePointSettings(Point ps)
        {
            TotalStorage.Instance.SettingsData.Store(ps);
        }
        public Point GetPointSettings()
        {
            Point pointSettings = new Point();
            try
            {
                // A missing stored object yields null rather than the empty Point created above,
                // so callers must check for null.
                pointSettings = TotalStorage.Instance.SettingsData.Load<Point>();
            }
            catch (ObjectNotFoundException)
            {
                pointSettings = null;
            }
            return pointSettings;
        }
    }

    }
