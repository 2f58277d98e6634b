/*
 * Three item replacement choices, with None as the zero default.
 */
namespace Misaro.G50
{
    public enum ItemsReplaceOption
    {
        None = 0,
        Replace,
        ReplaceIgnore
    }
}
