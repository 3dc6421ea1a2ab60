/*
 * Sorts messages into three kinds: success, hint and error.
 */
namespace Daten {
    public enum MessageTypeEnum { Ok, Hint, Error }
}
