/*
 * Gets a token from the cloud service by calling AlnoVioCloudHelper.TryRefreshToken with the
 * configuration passed to the constructor. It logs the outcome and returns null instead of
 * throwing when the refresh fails or throws.
 */
using System;

using ObvoVo.Helper;

using NLog;

namespace ObvoVo.Controller
{
    public class LoginController
    {
        /// <summary>
        /// Static, so every instance writes to the same named logger.
        /// </summary>
        private static Logger logger = LogManager.GetLogger("AlnovioSync");

        private WebApiConfig webApiConfig;

        public LoginController(WebApiConfig _config)
        {
            webApiConfig = _config;
        }

        /// <summary>
        /// Callers must check for null, because a false result and an exception both end in the
        /// null return below.
        /// </summary>
        public Token Login()
        {
            try
            {
                logger.Info("Awatting login with AlnoVio Cloud...");
                Token token;
                if (AlnoVioCloudHelper.TryRefreshToken(webApiConfig, out token))
                {
                    logger.Info("Login with Alnovio Cloud succeed!");

                    return token;
                }
                else
                {
                    logger.Error("Login with Alnovio Cloud failed!");
                }
            }
            catch (Exception e)
            {
                // Logs the full exception text, then falls through to return null.
                logger.Error(e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Makes the same refresh call as Login; only the log messages differ.
        /// </summary>
        public Token ReLogin()
        {
            try
            {
                logger.Info("Awatting Re-login with AlnoVio Cloud...");
                Token token;
                if (AlnoVioCloudHelper.TryRefreshToken(webApiConfig, out token))
                {
                    logger.Info("Re-login with Alnovio Cloud succeed!");

                    return token;
                }
                else
                {
                    logger.Error("Re-login with Alnovio Cloud failed!");
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }

            return null;
        }
    }
}
