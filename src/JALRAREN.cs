/*
 * Frames commands for the serial line and unframes replies. The device address and a checksum are
 * put in front of each command, and the frame is sent as hex text between start and stop bytes.
 * The matching prefix is cut from each reply.
 */
namespace SH200BL
{
    using System;

    class JALRAREN
    {
        /// <summary>
        /// Filled by Main from the serial number before the first command is sent.
        /// </summary>
        public static byte[] deviceAddress = new byte[4];



        public static void jalraren_send_message(byte[]message)
        {
            byte[] data = new byte[message.Length + 5];
            uint counter = 0;

            data[0] = deviceAddress[0];
            data[1] = deviceAddress[1];
            data[2] = deviceAddress[2];
            data[3] = deviceAddress[3];
            data[4] = 0;

            for(counter=0; counter< message.Length; counter++)
                data[counter+5] = message[counter];

            // The checksum is computed while data[4] is still 0, so the checksum byte does not
            // count itself.
            data[4] = jalraren_calculate_crc(data);

            jalraren_send_string_message(data);
        }

        
        public static string jalraren_read_message()
        {
            string result = "";
            
            result = USART.usart_read_string();

            // Eleven characters is the length of the start byte plus the hex address and checksum
            // that outgoing frames carry. Shorter replies pass through unchanged, and a reply of
            // exactly 11 becomes empty.
            if (result.Length >= 11)
                result = result.Substring(11, result.Length - 11);

            return result;
        }

        public static bool jalraren_send_string_message(byte[] message)
        {
            string convertedString;
            bool result = true;

            convertedString = BitConverter.ToString(message, 0);
            convertedString = convertedString.Replace("-", "");

            if (!USART.usart_send_start_byte()) result = false;
            if (!USART.usart_send_string(convertedString)) result = false;
            if (!USART.usart_send_stop_byte()) result = false;
            
            return result;

        }

        public static byte jalraren_calculate_crc(byte[] message)
        {
            uint sum = 0;
            uint result = 0;
            uint counter = 0;

            for (counter=0; counter<message.Length; counter++)
            {
                sum += message[counter];
            }

            // Two's complement of the byte sum, so all bytes of the frame add to 0 modulo 256; for
            // example, a sum of 0x1234 gives 0xCC.
            result =  (0xff - sum + 1);
            result &= 0xff;

            return (byte)result;
        }
    }
}
