/*
 * Lists three ways a currency can be defined: fixed, user-defined or dynamic.
 */
namespace APICommon.Common
{
    public enum CurrencyDefinitionTypes
    {
        Fixed,
        UserDefined,
        Dynamic
    }
}
