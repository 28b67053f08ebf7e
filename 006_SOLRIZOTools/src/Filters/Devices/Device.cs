using System.Numerics;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using SOLRIZO.UI.Tools;
using SOLRIZO.Tools.Filters;

namespace SOLRIZO.Tools.Filters.Devices
{
    public enum ChannelGroup
    {
        /// <summary>
        /// Неактивное состояние
        /// </summary>
        Ignore = -2,

        /// <summary>
        /// Неинициализированное состояние
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Filters shared by all output groups; the device maps inputs 1 and 2 here.
        /// </summary>
        Global = 1,

        /// <summary>
        /// Фильтры для ВЧ каналов
        /// </summary>
        Tweeter,

        /// <summary>
        /// Фильтры для СЧ каналов
        /// </summary>
        Midrange,

        /// <summary>
        /// Фильтры для НЧ каналов
        /// </summary>
        Woofer,

        /// <summary>
        /// Фильтры для сабвуфера
        /// </summary>
        Subwoofer
    }

    /// <summary>
    /// Сторона канала
    /// </summary>
    public enum ChannelSide
    {
        /// <summary>
        /// Левый
        /// </summary>
        Left = 0,

        /// <summary>
        /// Правый
        /// </summary>
        Right = 1
    }
}
