using System.Collections.Generic;
using System.Net.Http;

namespace ObvoVo.Helper
{
    /// <summary>
    /// Base response class
    /// </summary>
    public class BaseResponse
    {
        /// <summary>
        /// Create base response object
        /// </summary>
        /// <param name="isSuccess">Request result is true or false</param>
        /// <param name="message">Message will return</param>
        public BaseResponse(bool isSuccess = true, string message = "Success")
        {
            Message = message;
            IsSuccess = isSuccess;
        }
        /// <summary>
        /// Return message to client
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Request result is true or false
        /// </summary>
        public bool IsSuccess { get; set; }
    }
    /// <summary>
    /// Single response with implement data properties for returning
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class BaseSingleResponse<T> : BaseResponse
    {
        /// <summary>
        /// Create single object response
        /// </summary>
        /// <param name="isSuccess">Request result is true or false</param>
        /// <param name="message">Message will return</param>
        public BaseSingleResponse(bool isSuccess = true, string message = "Success") : base(isSuccess, message)
        {

        }
        /// <summary>
        /// Data will return to client
        /// </summary>
        public T Data { get; set; }
    }
    /// <summary>
    /// Multiple response for returning a List data
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class BaseMultipleResponse<T> : BaseResponse
    {
        /// <summary>
        /// Create Multiple response object
        /// </summary>
        /// <param name="data">A List Data will be returned to client</param>
        /// <param name="total">Total records in this Data List</param>
        /// <param name="isSuccess">Request result is true or false</param>
        /// <param name="message">Message will return</param>
        public BaseMultipleResponse(IEnumerable<T> data = null, long total = 0, bool isSuccess = true, string message = "Success") : base(isSuccess, message)
        {
            Data = data ?? new List<T>();
            Total = total;
        }
        /// <summary>
        /// A List Data will be returned to client
        /// </summary>
        public IEnumerable<T> Data { get; set; }
        /// <summary>
        /// Total records in this Data List
        /// </summary>
        public long Total { get; set; }
    }
}
