/*
 * Two integration events carry a list of scenes toward filming. The 3D variant also exposes a
 * static temp folder path and a static file list, which are shared by every instance and every
 * caller rather than held per event.
 */
using System.Collections.Generic;
using Melvevan.WS.Model.Events;

namespace ViewerControlLayout
{
    public class DataToFilmingEvent : IntegrationEvent
    {
        public IList<Scene> Scenes { get; private set; }

        public DataToFilmingEvent(IList<Scene> scenes)
        {
            Scenes = scenes;
        }
    }

    public class DataToFilmingEvent3D : IntegrationEvent
    {
        /// <summary>
        /// 3D/4D胶片文件夹
        /// </summary>
        private static string _tempImageDirectory = @"..\data\temp\ImageTemp";

        /// <summary>
        /// The base path is relative, so this resolves against the process working directory; the
        /// trailing backslash lets a file name be appended directly.
        /// </summary>
        public static string ToFilmTempFolder = _tempImageDirectory + @"\3DToFilm\"; // 用来存储打印3D胶片的原始图片用

        public static List<string> FilesList = new List<string>();

        public IList<Scene> Scenes { get; private set; }

        public DataToFilmingEvent3D(IList<Scene> scenes)
        {
            Scenes = scenes;
        }
    }
}
