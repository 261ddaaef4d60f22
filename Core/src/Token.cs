/*
 * Holds a mutable pair of strings, a name and a value, as a value type.
 */
namespace Core
{
    public struct Token
    {
        public string TokenName;
        public string TokenValue;

        public Token(string newTokenName, string newTokenValue)
        {
            TokenName = newTokenName;
            TokenValue = newTokenValue;
        }
    }
}
