/*
 * Builds the two-byte commands of the device protocol and interprets the replies, with JALRAREN
 * doing the framing and USART the serial line. Mode checking yields "BOOT", "NORM" or an empty
 * string. Flashing sends a prepare command, then streams the embedded image in 16-byte blocks,
 * each confirmed by an echo. The port must be open and the device address set before any of these
 * calls.
 */
namespace SH200BL
{
    using System;

    class Commands
    {
        /// <summary>
        /// Any other reply, including the empty string that a read timeout produces, leaves the
        /// result empty.
        /// </summary>
        public static string send_check_operation_mode()
        {
            byte[] message = new byte[2];
            string result = "";
            string recMessage = "";

            message[0] = 2;
            message[1] = 1;

            JALRAREN.jalraren_send_message(message);

            recMessage = JALRAREN.jalraren_read_message();

            // Replies are compared as uppercase hex text after jalraren_read_message has cut the
            // first 11 characters.
            if (recMessage == "0201424F4F54")
            {
                result = "BOOT";
            }

            if (recMessage == "02014E4F524D")
            {
                result = "NORM";
            }

            return result;

        }

        /// <summary>
        /// No reply is read, so this returns true whatever happens on the line.
        /// </summary>
        public static bool send_set_service_mode_operation()
        {
            byte[] message = new byte[2];
            bool result = true;

            message[0] = 2;
            message[1] = 2;

            JALRAREN.jalraren_send_message(message);


            return result;
        }

        public static bool send_flash_prepare_command()
        {
            byte[] message = new byte[2];
            bool result = false;

            message[0] = 2;
            message[1] = 2;

            JALRAREN.jalraren_send_message(message);

            // A timeout gives an empty string here, and so false.
            if(JALRAREN.jalraren_read_message()=="02024543")
            {
                result = true;
            }

            return result;

        }

        /// <summary>
        /// Takes exactly the first 16 bytes of buffer, so a shorter array throws. Success means the
        /// device echoed the whole 18-byte frame: the reply, after its prefix is cut, must equal
        /// this frame's hex text.
        /// </summary>
        public static bool send_flash_write_command(byte[] buffer)
        {
            byte[] message = new byte[18];
            bool result = false;
            int i = 0;
            string recString = "";
            string sendString = "";

            message[0] = 2;
            message[1] = 3;
            
            for (i = 0; i < 16; i++)
            {
                message[2 + i] = buffer[i];
            }

            sendString = BitConverter.ToString(message, 0);
            sendString = sendString.Replace("-", "");

            JALRAREN.jalraren_send_message(message);
            recString = JALRAREN.jalraren_read_message();

            if (recString == sendString)
            {
                result = true;
            }

            return result;

        }

        /// <summary>
        /// Each block is prefilled with 0xFF so that a short last block is padded. For example, a
        /// 40-byte image goes as two full blocks plus one of 8 image bytes and 8 bytes of 0xFF. Any
        /// failed write stops the update at once.
        /// </summary>
        public static bool send_flash_update()
        {
            byte[] currentData = new byte[16];
            byte currentDataPos = 0;
            byte counter = 0;
            int i = 0;

            if(!send_flash_prepare_command()) return false;

            for(counter=0; counter<16; counter++)
            {
                currentData[counter] = 0xFF;
            }

            for (i = 0; i < Properties.Resources.main.Length; i++ )
            {
                // buffer is creating
                    currentData[currentDataPos] = Properties.Resources.main[i];
                    currentDataPos++;

                // buffer is ready, write command is sending
                if(currentDataPos > 15)
                {
                    if(!send_flash_write_command(currentData))
                    {
                        return false;
                    }
                    for (counter = 0; counter < 16; counter++)
                    {
                        currentData[counter] = 0xFF;
                    }
                    // Because of this reset, an image whose length is a multiple of 16 ends with
                    // one extra block of only 0xFF.
                    currentDataPos = 0;
                
                }
            } 

            //send the remaining buffer with ff's
            if(!send_flash_write_command(currentData)) return false;

            return true;

        }

        public static bool send_set_jump_to_main()
        {
            byte[] message = new byte[2];
            bool result = true;

            message[0] = 2;
            message[1] = 4;

            JALRAREN.jalraren_send_message(message);


            return result;
        }
    }
}
