/*
 * Result wrapper pairing a success flag with a message.
 */
namespace ObvoVo.Models
{
    public class BaseResponse
    {
        public string Message { get; set; }
        public bool IsSuccess { get; set; }
    }
}
