namespace ObvoVo.Helper
{
    /// <summary>
    /// An class to set Api information
    /// </summary>
    public class WebApiConfig
    {
        /// <summary>
        /// Path of .Net Web Api
        /// </summary>
        public string URL { get; set; }
        /// <summary>
        /// User Name to authorize 
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// Password to authorize
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// Client Id 
        /// </summary>
        public string Client_Id { get; set; }
        /// <summary>
        /// Client Secret 
        /// </summary>
        public string Client_Secret { get; set; }
    }
}
