/*
 * Holds one piece of message text with its severity, set once in the constructor and read by
 * ExecuteSolution when it replays the runner log.
 */
namespace TC5
{
    public class TCLogItem
    {
        private string m_Message;
        private TCLogItemType m_ItemType;
        public TCLogItem(string Message, TCLogItemType ItemType)
        {
            m_Message = Message;
            m_ItemType = ItemType;
        }
        public string Message
        {
            get { return m_Message; }
        }
        public TCLogItemType ItemType
        {
            get { return m_ItemType; }
        }
    }
}
