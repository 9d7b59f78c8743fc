using System;

namespace Ixdalin.Ddm.Framework.Common
{
    /// <summary>
    /// Conversions of the state enums.
    /// </summary>
    public static class Extensions
    {
        public static int ToInt(this Enum value)
        {
            return Convert.ToInt32(value);
        }
    }
}
