/*
 * Puts and deletes objects in one S3 bucket named in app settings. Each call trades the decrypted
 * long-term keys for two-hour session credentials through STS GetSessionToken, then builds a
 * short-lived client for the APSoutheast2 region. Uploads place the key under an optional
 * configured folder, while deletes use the key exactly as given. S3 errors are written to the
 * console and turned into an empty string or false, but errors outside the try blocks, such as
 * those from the STS call, reach the caller.
 */
using System;
using System.Configuration;
using System.IO;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;

namespace ObvoVo.Helper
{
    public class S3Helper
    {
        public static string bucketName = ConfigurationManager.AppSettings["AWSBucketName"];
        /// <summary>
        /// The keys are decrypted once, when the class is first used, and every call then reuses
        /// them.
        /// </summary>
        public static string accessKey = EncryptHelper.DecryptString(DataSettingsManager.AWSAccessKey);
        public static string secretKey = EncryptHelper.DecryptString(DataSettingsManager.AWSSecretKey);
        public static string amazonFileFolder = ConfigurationManager.AppSettings["AWSFolderNameLog"];

        /// <summary>
        /// Returns the stored object key on success, and callers test for an empty string to detect
        /// failure.
        /// </summary>
        public static string UploadReportToS3(Stream fileStream, string fileName, string contentType = "application/pdf")
        {
            // Credentials are fetched before the try block, so an STS failure throws to the caller
            // instead of returning an empty string.
            var sessionCredentials =
            GetTemporaryCredentials(accessKey, secretKey);

            using (IAmazonS3 client = new AmazonS3Client(sessionCredentials, RegionEndpoint.APSoutheast2))
            {
                try
                {
                    // For example, folder "reports" and fileName "qscript/a.zip" give the key
                    // "reports/qscript/a.zip", and a blank or whitespace-only folder leaves the
                    // name unchanged.
                    fileName = string.IsNullOrWhiteSpace(amazonFileFolder)
                      ? fileName
                      : amazonFileFolder + "/" + fileName;

                    // Objects are stored as private, in the Intelligent-Tiering storage class.
                    var request = new PutObjectRequest
                    {
                        BucketName = bucketName,
                        Key = fileName,
                        InputStream = fileStream,
                        ContentType = contentType,
                        CannedACL = S3CannedACL.Private,
                        StorageClass = S3StorageClass.IntelligentTiering
                    };

                    client.PutObject(request);

                    return fileName;
                }
                catch (AmazonS3Exception amazonS3Exception)
                {
                    // ErrorCode is checked for null before Equals is called. Credential errors
                    // print a hint and any other S3 error prints its message, and both then fall
                    // through to return an empty string.
                    if (amazonS3Exception.ErrorCode != null && (amazonS3Exception.ErrorCode.Equals("InvalidAccessKeyId") || amazonS3Exception.ErrorCode.Equals("InvalidSecurity")))
                    {
                        Console.WriteLine("Check the provided AWS Credentials.");
                        Console.WriteLine("For service sign up go to http://aws.amazon.com/s3");
                    }
                    else
                    {
                        Console.WriteLine(
                            "Error occurred. Message:'{0}' when writing an object"
                            , amazonS3Exception.Message);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Deletes the object with exactly this key, without the folder prefix that
        /// UploadReportToS3 adds, and returns true once S3 accepts the request or false after an S3
        /// error.
        /// </summary>
        public bool DeletePhotoFromS3(string photoNameInS3)
        {
            var sessionCredentials =
            GetTemporaryCredentials(accessKey, secretKey);
            using (IAmazonS3 client = new AmazonS3Client
            (sessionCredentials, RegionEndpoint.APSoutheast2))
            {
                try
                {
                    var request = new DeleteObjectRequest
                    {
                        BucketName = bucketName,
                        Key = photoNameInS3
                    };
                    client.DeleteObject(request);
                    return true;
                }
                catch (AmazonS3Exception e)
                {
                    Console.WriteLine(e.Message, e.InnerException);
                }
            }
            return false;
        }

        private static SessionAWSCredentials GetTemporaryCredentials(
            string accessKeyId, string secretAccessKeyId)
        {
            using (AmazonSecurityTokenServiceClient stsClient =
                new AmazonSecurityTokenServiceClient(accessKeyId,
                    secretAccessKeyId))
            {
                GetSessionTokenRequest getSessionTokenRequest =
                                         new GetSessionTokenRequest();

                // The duration can be between 900 seconds (15 minutes) and 
                // 129600 seconds (36 hours)
                getSessionTokenRequest.DurationSeconds = 7200; // 2 hour

                // A new session token is requested on every upload or delete, and nothing caches
                // it.
                GetSessionTokenResponse sessionTokenResponse =
                              stsClient.GetSessionToken(getSessionTokenRequest);

                Credentials credentials = sessionTokenResponse.Credentials;
                var sessionCredentials =
                    new SessionAWSCredentials(credentials.AccessKeyId,
                                              credentials.SecretAccessKey,
                                              credentials.SessionToken);
                return sessionCredentials;
            }
        }

        /// <summary>
        /// Returns the bucket's location as text by interpolating the region value from the
        /// response.
        /// </summary>
        private string FindBucketLocation(IAmazonS3 client)
        {
            GetBucketLocationRequest request = new GetBucketLocationRequest()
            {
                BucketName = bucketName
            };
            GetBucketLocationResponse response = client.GetBucketLocation(request);
            var bucketLocation = response.Location;
            return $"{bucketLocation}";
        }
        /// <summary>
        /// Creates the configured bucket with a private ACL in the client's own region, and writes
        /// S3 errors to the console without rethrowing them.
        /// </summary>
        private void CreateABucket(IAmazonS3 client)
        {
            try
            {
                PutBucketRequest putBucketRequest = new PutBucketRequest()
                {
                    BucketName = bucketName,
                    UseClientRegion = true,
                    CannedACL = S3CannedACL.Private
                };
                client.PutBucket(putBucketRequest);
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                if (amazonS3Exception.ErrorCode != null && (amazonS3Exception.ErrorCode.Equals("InvalidAccessKeyId") || amazonS3Exception.ErrorCode.Equals("InvalidSecurity")))
                {
                    Console.WriteLine("Check the provided AWS Credentials.");
                    Console.WriteLine("For service sign up go to http://aws.amazon.com/s3");
                }
                else
                {
                    Console.WriteLine(
                        "Error occurred. Message:'{0}' when writing an object"
                        , amazonS3Exception.Message);
                }
            }
        }
    }
}
