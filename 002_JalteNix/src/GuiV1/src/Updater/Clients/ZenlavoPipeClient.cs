/*
 * Client side of the updater pipe protocol. Each method sends one "updater ..." command and reads
 * the single text reply, so calls must run one at a time in request-reply order. The two
 * StringArrayConv methods encode a string array as a count followed by length-prefixed items, so
 * items may themselves contain spaces.
 */
using System;
using GarneBex;

namespace GuiV1.src.Updater.Clients
{
    public class ZenlavoPipeClient : NamedPipeClient
    {
        public ZenlavoPipeClient(string pipeName) : base(pipeName) { }

        public string GetVersion()
        {
            Common.Log("Get program version");
            MessageStreamImplementation.SendText(this, "updater get-version");
            string version = MessageStreamImplementation.ReadText(this);
            return version;
        }

        public bool CheckFunctionality()
        {
            Common.Log("Check functionality");
            MessageStreamImplementation.SendText(this, "updater check-functionality");
            // Waits up to 60 seconds because the server runs its functionality check before
            // replying.
            string response = MessageStreamImplementation.ReadText(this, 60000);
            return response == "ok";
        }

        public bool CloseApp(int timeoutMsec = 60000)
        {
            Common.Log("Send close command");
            MessageStreamImplementation.SendText(this, "updater close");

            string resp = MessageStreamImplementation.ReadText(this, timeoutMsec);
            if (resp != "close ok")
            {
                Common.Log("Client cannot close, sent: " + resp);
                return false;
            }

            return true;
        }

        public int GetProcessId()
        {
            Common.Log("Get process id");
            MessageStreamImplementation.SendText(this, "updater get-processid");

            // int.Parse throws if the reply is not a plain integer.
            int id = int.Parse(MessageStreamImplementation.ReadText(this));
            return id;
        }

        /// <summary>
        /// Encodes ["ab", "c d"] as "2 2 ab 3 c d ": the count, then each item's length and text,
        /// each followed by a space.
        /// </summary>
        public static string StringArrayConv(string[] strArr)
        {
            string str = "" + strArr.Length + " ";
            foreach (var s in strArr)
            {
                str += s.Length + " " + s + " ";
            }

            return str;
        }

        /// <summary>
        /// getNum reads the number before the first space and drops it from text. It returns 0 when
        /// no space remains, so an empty text gives an empty array. Decoding "2 2 ab 3 c d " takes
        /// count 2, then 2 characters "ab", then 3 characters "c d". Each item's trailing space is
        /// skipped.
        /// </summary>
        public static string[] StringArrayConv(string text)
        {
            Func<int> getNum = () =>
            {
                int posSpace = text.IndexOf(" ");
                if (posSpace == -1)
                    return 0;


                int num = int.Parse(text.Substring(0, posSpace));
                text = text.Substring(posSpace + 1);

                return num;
            };

            string[] strArr = new string[getNum()];

            for (int i = 0; i < strArr.Length; i++)
            {
                int len = getNum();

                strArr[i] = text.Substring(0, len);
                text = text.Substring(len + 1);
            }

            return strArr;
        }

        public void SendArgs(string[] args)
        {
            Common.Log("Send args");
            // The array is sent in the same encoding after an "args " prefix, and no reply is
            // read.
            MessageStreamImplementation.SendText(this, "args " + StringArrayConv(args));
        }
    }
}
