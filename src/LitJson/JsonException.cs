/*
 * Exception type for JSON parsing errors, derived from ApplicationException. Internal constructors
 * build an "Invalid token" or "Invalid character" message from a parser token or a character code,
 * optionally wrapping an inner exception. Public constructors take a message supplied by the
 * caller.
 */
using System;


namespace LitJson
{
    public class JsonException : ApplicationException
    {
        public JsonException () : base ()
        {
        }

        internal JsonException (ParserToken token) :
            base (String.Format (
                    "Invalid token '{0}' in input string", token))
        {
        }

        internal JsonException(ParserToken token,
                               Exception inner_exception) :
            base (String.Format(
                    "Invalid token '{0}' in input string", token),
                  inner_exception)
        {
        }

        /// <summary>
        /// The code is cast to char for display, so 123 yields "Invalid character '{' in input
        /// string".
        /// </summary>
        internal JsonException(int c) :
            base (String.Format(
                    "Invalid character '{0}' in input string", (char) c))
        {
        }

        internal JsonException(int c, Exception inner_exception) :
            base (String.Format(
                    "Invalid character '{0}' in input string", (char) c),
                  inner_exception)
        {
        }


        public JsonException (string message) : base (message)
        {
        }

        public JsonException (string message,
                              Exception inner_exception) :
            base (message, inner_exception)
        {
        }
    }
}
