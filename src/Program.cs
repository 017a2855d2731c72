/*
 * Drives one firmware load from the command line. The first argument gives the port number, and
 * the second gives eight hex digits that become the device address. If the device reports normal
 * mode, it is switched to service mode and checked again; then the embedded image is flashed and
 * the jump command sent so the device restarts. Most failures print an ERROR line, wait three
 * seconds and end the program.
 */
namespace SH200BL
{
    using System;
    using System.Threading;

    class Program
    {
        static void Main(string[] args)
        {
            string comPort = "";
            string serialNumber = "";
            string operationMode = "";
            send_welcome_message();
         
            // Too few arguments throw IndexOutOfRangeException, caught here.
            try { comPort = args[0]; serialNumber = args[1]; }
            catch (Exception) { Console.WriteLine("ERROR:<COMMAND LINE PARAMETER INCORRECT>"); return; }

            try
            {
                // Each pair of characters is parsed as one hex byte; for example, "0A1B2C3D" gives
                // 0x0A, 0x1B, 0x2C, 0x3D. Fewer than eight characters or a non-hex digit throws
                // and ends the run, and characters after the eighth are ignored.
                JALRAREN.deviceAddress[0] = Convert.ToByte(serialNumber.Substring(0, 2), 16);
                JALRAREN.deviceAddress[1] = Convert.ToByte(serialNumber.Substring(2, 2), 16);
                JALRAREN.deviceAddress[2] = Convert.ToByte(serialNumber.Substring(4, 2), 16);
                JALRAREN.deviceAddress[3] = Convert.ToByte(serialNumber.Substring(6, 2), 16);
            }
            catch (Exception) { Console.WriteLine("ERROR:<SERIAL NUMBER INCORRECT>"); Thread.Sleep(3000); return; }

            // The argument is only the number; USART prefixes "COM".
            USART.usart_set_port_number(comPort);
            USART.usart_port_open();

            Console.WriteLine("MSG:<OPERATION MODE CHECK...>");
            operationMode = Commands.send_check_operation_mode();


            // An empty result, from a timeout or an unrecognised reply, falls to the default
            // branch.
            switch (operationMode)
            {
                case "BOOT":
                    Console.WriteLine("MSG:<OPERATION MODE IS SERVICE MODE>");
                    break;

                case "NORM":
                    Console.WriteLine("MSG:<OPERATION MODE IS NORMAL MODE>");
                    Console.WriteLine("MSG:<TRY TO CHANGE OPERATION MODE TO SERVICE MODE...>");
                    // This call always returns true, so the actual confirmation is the second mode
                    // check below.
                    if (Commands.send_set_service_mode_operation())
                    {
                        Console.WriteLine("MSG:<OPERATION MODE CHANGE COMPLETED>");
                    }
                    else
                    {
                        Console.WriteLine("ERROR:<OPERATION MODE CHANGE>");
                        Thread.Sleep(3000);
                        return;
                    }

                    Console.WriteLine("MSG:<CHECK SERVICE MODE OPERATION...>");
                    // The pause comes before the input flush, so bytes that arrive during the
                    // switch are discarded before the new check reads its reply.
                    Thread.Sleep(1000);
                    USART.usart_flush_buffers();
                    if(Commands.send_check_operation_mode() == "BOOT")
                    {
                        Console.WriteLine("MSG:<OPERATION MODE IS SERVICE MODE>");
                    }
                    else
                    {
                        Console.WriteLine("ERROR:<OPERATION MODE CHECK>");
                        Thread.Sleep(3000);
                        return;
                    }
                    break;

                default:
                    Console.WriteLine("ERROR:<OPERATION MODE INCORRECT>");
                    Thread.Sleep(3000);
                    return;
            }

            Console.WriteLine("MSG:<FIRMWARE UPDATE...>");

            // Its result is not checked here; send_flash_update sends the prepare command again
            // and does check that one.
            Commands.send_flash_prepare_command();
           
            if(Commands.send_flash_update())
            {
                Console.WriteLine("MSG:<FIRMWARE UPDATE COMPLETED>");
            }
            else
            {
                Console.WriteLine("ERROR:<FIRMWARE UPDATE>");
                Thread.Sleep(3000);
                return;
            }

            // Reached only after every block has been echoed back.
            Commands.send_set_jump_to_main();
            Console.WriteLine("MSG:<DEVICE WILL BE RESTARTED...>");
            send_exit_message();
            Thread.Sleep(3000);
        }

        static void send_welcome_message()
        {
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            Console.WriteLine("*******************************************************************************");
            Console.WriteLine("*                                                                             *");
            Console.WriteLine("*                   RALDEZO Firmware Loader for SH-210                        *");
            Console.WriteLine("*                                                                             *");
            Console.WriteLine("*******************************************************************************");
            Console.WriteLine();
        }

        static void send_exit_message()
        {
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine("");
            Console.WriteLine("Firmware uploaded succesfully. Device will be restarted ...");
        }
    }
}
