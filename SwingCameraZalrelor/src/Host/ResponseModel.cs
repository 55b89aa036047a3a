namespace SwingCameraZalrelor.Host
{
    /// <summary>
    /// Response body with a success flag, the record id and a message, as the middleware's startrecording answer.
    /// </summary>
    public class ResponseModel<TOk, TRecordId, TMessage>
    {
        public TOk Ok { get; set; }

        public TRecordId RecordId { get; set; }

        public TMessage Message { get; set; }

        public ResponseModel(TOk ok, TRecordId recordId, TMessage message)
        {
            Ok = ok;
            RecordId = recordId;
            Message = message;
        }
    }
}
