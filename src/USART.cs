/*
 * Wraps one shared SerialPort at 38400 baud, 8 data bits, no parity and one stop bit. Writes put
 * raw start and stop bytes around ASCII text, and reads return the text up to the stop byte, so
 * sending and receiving use the same framing.
 */
namespace SH200BL
{
    using System;
    using System.IO.Ports;

    class USART
    {
      /// <summary>
      /// Static and shared; usart_set_port_number and usart_port_open must run before any read or
      /// write.
      /// </summary>
      public static SerialPort port = new SerialPort();

      public static void usart_set_port_number(string portNumber)
      {
          port.PortName = "COM" + portNumber;
      }

      public static bool usart_port_open()
      {
          bool result = true;

          try
          {
              // With NewLine set to the stop byte, ReadLine returns everything before it, without
              // the stop byte itself.
              port.NewLine = ((char)3).ToString();
              port.BaudRate = 38400;
              port.DataBits = 8;
              port.Parity = Parity.None;
              port.StopBits = StopBits.One;
              // If the device stays silent, reads throw after five seconds, and usart_read_string
              // turns that into an empty string.
              port.ReadTimeout = 5000;
              port.WriteTimeout = 5000;
              port.Open();

          }
          catch (Exception)
          {
              // A failure to open, such as a wrong port name, is reported only through this return
              // value.
              result = false;
          }

          return result;
      }

      public static void usart_port_close()
      {
          port.Close();
      }

      public static bool usart_byte_received()
      {
          bool result;
          if (port.BytesToRead != 0)
          {
              result = true;
          }
          else
          {
              result = false;
          }

          return result;
      }

      public static int usart_read_byte()
      {
          int result;

          result = port.ReadByte();

          return result;

      }

      public static bool usart_send_string(string sendString)
      {
          bool result = true;

          try
          {
              port.Write(sendString);
          }
          catch (Exception)
          {
              result = false;
          }
          return result;
      }

       public static string usart_read_string()
        {
            string result = "";

            try {
                // Returns an empty string on a timeout or any other read error, and no caller's
                // expected reply matches an empty string.
                result = port.ReadLine();
            }

            catch (Exception){
                result = "";
            }

            return result;
        }

       public static bool usart_send_start_byte()
       {
           byte[] message = new byte[1];
           bool result = true;

           message[0] = 2;

           try
           {
               port.Write(message, 0, 1);
           }
           catch (Exception)
           {
               result = false;
           }

           return result;
       }

       public static bool usart_send_stop_byte()
       {
           byte[] message = new byte[1];
           bool result = true;

           message[0] = 3;

           try
           {
               port.Write(message, 0, 1);
           }
           catch (Exception)
           {
               result = false;
           }

           return result;
       }

       public static void usart_flush_buffers()
       {
           // Only received data is cleared; pending output is left alone.
           port.DiscardInBuffer();
       }


    }
}
