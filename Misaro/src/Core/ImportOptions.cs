/*
 * Three import modes for devices; Overwrite is zero, so it is the default value.
 */
using System.Windows;

namespace Misaro.Core
{
    public enum ImportOptions
    {
        /// <summary>新たにデバイスを作成します。</summary>
        Overwrite,
        /// <summary>全てのデバイスを上書します。</summary>
        OverwriteAll,
        /// <summary>デバイスを加算します。</summary>
        Increment
    }
}
