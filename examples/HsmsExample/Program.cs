// One process, two HSMS ports on 127.0.0.1: the host sends S1F1 with the W-bit and the
// equipment replies S1F2 with a list of two ASCII items.
using System;
using System.Threading;
using Ralvelix.RenraTec;

class Program
{
    static void Main()
    {
        SECSPort equipment = new SECSPort("EQUIPMENT");
        equipment.HsmsParameters.ConnectionMode = eHSMS_CONNECT_MODE.PASSIVE;
        equipment.HsmsParameters.LocalPort = 5070;

        SECSPort host = new SECSPort("HOST");
        host.HsmsParameters.ConnectionMode = eHSMS_CONNECT_MODE.ACTIVE;
        host.HsmsParameters.IsHost = true;
        host.HsmsParameters.RemotePort = 5070;

        // SECSEvent is raised on worker threads, so Main blocks on these events instead of
        // polling: selected is set on the host's HSMSConnected and replied on its SecondaryRcvd.
        ManualResetEvent selected = new ManualResetEvent(false);
        ManualResetEvent replied = new ManualResetEvent(false);

        // Both handlers are attached before OpenPort, which starts the connections that raise the
        // events.
        equipment.SECSEvent += (type, transaction, error, text) =>
        {
            Console.WriteLine("equipment: " + type);
            if (type == SECSEventType.PrimaryRcvd && transaction.Primary.Stream == 1 && transaction.Primary.Function == 1)
            {
                SECSItem list = new SECSItem(eSECS_FORMAT.LIST);
                list.Add(new SECSItem(eSECS_FORMAT.ASCII) { Value = "MDLN-1" });
                list.Add(new SECSItem(eSECS_FORMAT.ASCII) { Value = "1.0.0" });
                transaction.Secondary = new SECSMessage { Stream = 1, Function = 2, Root = list };
                // Reply copies the received S1F1's system bytes and device id into this S1F2
                // before sending it.
                equipment.Reply(transaction);
            }
        };
        host.SECSEvent += (type, transaction, error, text) =>
        {
            Console.WriteLine("host: " + type);
            if (type == SECSEventType.HSMSConnected)
            {
                selected.Set();
            }
            if (type == SECSEventType.SecondaryRcvd)
            {
                SECSItem root = transaction.Secondary.Root;
                // Item positions are 1-based: Item(1) and Item(2) are the two ASCII items the
                // equipment added.
                Console.WriteLine("host: S1F2 says " + root.Item(1).Value + " " + root.Item(2).Value);
                replied.Set();
            }
        };

        equipment.OpenPort();
        host.OpenPort();
        if (!selected.WaitOne(10000))
        {
            Console.WriteLine("no connection");
            return;
        }

        SECSTransaction areYouThere = new SECSTransaction("S1F1", "Are You There");
        // The W-bit marks that a reply is expected; the equipment's handler checks only the event
        // type, stream and function, so it answers any S1F1.
        areYouThere.Primary = new SECSMessage { Stream = 1, Function = 1, WBit = true };
        host.Send(areYouThere);
        // The result of this wait is ignored: after at most ten seconds both ports are closed
        // whether or not the reply came.
        replied.WaitOne(10000);

        host.ClosePort();
        equipment.ClosePort();
    }
}
