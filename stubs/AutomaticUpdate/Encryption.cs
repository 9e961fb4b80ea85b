// Stand-in for the maker's AutomaticUpdate.dll, which is not served anywhere: only the members that
// QuaneVia calls, with an encryption of its own that stubs/UpdateServer reverses.
namespace AutomaticUpdate
{
    public class Encryption
    {
        /// <summary>
        /// The number is xored with this key; stubs/UpdateServer holds the same key.
        /// </summary>
        private const int Key = 0x2A5F3C1;

        private int number;

        public Encryption(int number)
        {
            this.number = number;
        }

        public string Encrypt()
        {
            return (number ^ Key).ToString();
        }
    }
}
