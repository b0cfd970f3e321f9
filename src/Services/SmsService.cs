/*
 * Builds the three customer text messages and posts each one through a shared SendAsync. SendAsync
 * checks the on/off setting and the gateway URL before making the HTTP call. Both settings are
 * read from configuration on every send rather than cached in the instance.
 */
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    /// <summary>
    /// Sends the portal's text messages through the SMS gateway at SmsSettings:ApiUrl: a JSON POST
    /// of { "mobileNumber": ..., "message": ... }. Each method returns true when the gateway
    /// answers 2xx or when AuthSettings:EnableSmsEmail is off (nothing is sent then), and false
    /// when the send fails; failures are logged, never thrown.
    /// </summary>
    public class SmsService : ISmsService
    {
        /// <summary>
        /// One static HttpClient serves every instance so its connections are reused; a send that
        /// takes longer than 30 seconds is cancelled and counts as a failure through the catch.
        /// </summary>
        private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

        private readonly IConfiguration _configuration;
        private readonly ILogger<SmsService> _logger;

        public SmsService(IConfiguration configuration, ILogger<SmsService> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        public Task<bool> SendOtpSmsAsync(string mobileNumber, string otpCode)
        {
            return SendAsync(mobileNumber, $"{otpCode} is your OTP for the ordering portal. Do not share it with anyone.");
        }

        public Task<bool> SendOrderConfirmationSmsAsync(string mobileNumber, string orderNumber, decimal amount, string contactNumber)
        {
            // With amount 250 and order A1 the message reads "Your order A1 of Rs. 250.00 is
            // confirmed."
            var message = $"Your order {orderNumber} of Rs. {FormatAmount(amount)} is confirmed.";
            // A blank contact number leaves the query sentence out of the message.
            if (!string.IsNullOrWhiteSpace(contactNumber))
            {
                message += $" For queries call {contactNumber}.";
            }
            return SendAsync(mobileNumber, message);
        }

        public Task<bool> SendPaymentReceivedSmsAsync(string mobileNumber, decimal amount, string orderNumber)
        {
            return SendAsync(mobileNumber, $"Payment of Rs. {FormatAmount(amount)} received for order {orderNumber}. Thank you.");
        }

        /// <summary>
        /// The amount always has two decimals, a dot and no grouping, whatever the server culture:
        /// 1234.5 becomes "1234.50".
        /// </summary>
        private static string FormatAmount(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

        private async Task<bool> SendAsync(string mobileNumber, string message)
        {
            // A missing setting reads as false, so sending stays off unless it is enabled;
            // returning true then lets callers carry on as if the message had gone.
            if (!_configuration.GetValue<bool>("AuthSettings:EnableSmsEmail"))
            {
                _logger.LogInformation("SMS sending is disabled. SMS to {MobileNumber} not sent.", mobileNumber);
                return true;
            }

            var apiUrl = _configuration["SmsSettings:ApiUrl"];
            // Without a URL there is nothing to post to, and unlike the disabled case this counts
            // as a failure.
            if (string.IsNullOrWhiteSpace(apiUrl))
            {
                _logger.LogWarning("SmsSettings:ApiUrl is not set. SMS to {MobileNumber} not sent.", mobileNumber);
                return false;
            }

            try
            {
                using var response = await HttpClient.PostAsJsonAsync(apiUrl, new { mobileNumber, message });
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }

                _logger.LogWarning("SMS gateway answered {StatusCode} for SMS to {MobileNumber}.", (int)response.StatusCode, mobileNumber);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending SMS to {MobileNumber}", mobileNumber);
                return false;
            }
        }
    }
}
