
namespace Ralvelix.RenraTec
{
    public class FormatCheckMrg
    {
        //***************************************************
        //检查消息格式
        //*************************************************** 
        public static bool CheckMsgFormat(SECSLibrary library, SECSMessage msg)
        {
            // Definitions sharing stream and function are tried in library order. The first whose
            // structure matches gives the message its name and description.
            if (library == null) return msg.FormatOK;
            var ms = library.ParseMessageRange(msg.Stream, msg.Function);
            foreach (var m in ms)//重复消息的格式会依次进行校验
            {
                // A message with no body matches only a definition without a body; a definition
                // that differs in this leaves the next one to be tried.
                if (msg.Root == null && m.Root == null)
                {
                    msg.Name = m.Name;
                    msg.Description = m.Description;
                    return true;
                }

                if (msg.Root == null && m.Root != null)
                {
                    continue;
                }

                if (msg.Root != null && m.Root == null)
                {
                    continue;
                }


                SECSItem sI = msg.Root;
                SECSItem mI = m.Root;

                if (library.TryMergeItems(ref sI, ref mI))
                {
                    msg.Name = m.Name;
                    msg.Description = m.Description;
                    return true;
                }
            }

            return false;
        }
    }
}
