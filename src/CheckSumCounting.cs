/*
 * Adds the bytes of an inclusive index range into one byte, so the sum wraps modulo 256 and serves
 * as a simple additive checksum.
 */
namespace OblaLia.CommunicationClassLibrary
{
    /// <summary>
    /// Klasa liczy CheckSum w pliku chronionym sumą kontrolną.
    /// </summary>
    public class CheckSumCounting
    {
        /// <summary>
        /// Metoda służy do liczenia sumy kontrolnej w tym przypadku jest to zwykłe sumowanie danych.
        /// </summary>
        /// <param name="array"></param>
        /// <param name="startIndex">Początek danych służących do liczenia CheckSum.</param>
        /// <param name="endIndex">Koniec danych służących do liczenia CheckSum.</param>
        /// <returns></returns>
        public static byte CountCheckSum(byte[] array, int startIndex, int endIndex)
        {
            byte check_sum=0;
            // endIndex is included; if startIndex is greater than endIndex the loop never runs and
            // 0 is returned.
            for(int i=startIndex;i<=endIndex;i++)
            {
                // Byte addition wraps, so adding 200 and 100 leaves 44 (300 - 256).
                check_sum += array[i];
            }
            return check_sum;
        }
    }
}
