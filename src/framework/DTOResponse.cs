namespace com.branovik.agent.framework
{
    /// <summary>
    /// A result waiting to be sent to the server, with the id of the task it belongs to.
    /// </summary>
    public class DTOResponse
    {
        private object data;
        private int id;

        public DTOResponse(object data, int id)
        {
            this.data = data;
            this.id = id;
        }

        public int getId()
        {
            return id;
        }

        public string getObjectInfo()
        {
            return string.Format("TaskID: {0}\r\nData: {1}", id, data);
        }
    }
}
