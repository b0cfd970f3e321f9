/*
 * Builds and sends HTML notification mails over SMTP, with one public method for each business
 * event. Each method returns true when the mail was sent or when sending is switched off, and
 * false when it has no recipient or something throws. Every method follows the same path: check
 * the global switch, work out the recipients from the User objects passed in, resolve a host name,
 * choose a configuration section by that host, build an SmtpClient and a MailMessage from that
 * section, add any copies, then send. Copy lists are gathered into case-insensitive sets, so an
 * address stored in several fields is copied only once. Each call creates and disposes its own
 * client and shares no state with other calls beyond the injected services. Exceptions are never
 * rethrown: they go to both the ILogger and the error logger and become a false result.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Mail;
using DorveLia_Models.Entities;
using DorveLia_Models.DTOs;

using ObneVex.Interfaces;
using DorveLia_DataAccess.ErrorLogging;

namespace ObneVex.Services
{
    /// <summary>
    /// Holds only injected services assigned in the constructor and never changed afterwards. Each
    /// send method reads configuration, builds its client and message, and sends entirely within
    /// its own call.
    /// </summary>
    public class EmailService : IEmailService
    {
        /// <summary>
        /// Read on every send rather than cached at construction. Each mail therefore uses the
        /// current values of AuthSettings:EnableSmsEmail, EmailSettings and EmailSettings_Dev as
        /// the configuration provider reports them.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Records skipped sends, missing recipients, the host chosen for each send and caught
        /// exceptions. Message text is built with string interpolation before logging.
        /// </summary>
        private readonly ILogger<EmailService> _logger;
        /// <summary>
        /// Receives every exception caught by the send methods, with a label naming the method and
        /// a detail string holding the recipient, order number or customer name. This is in
        /// addition to the ILogger entry.
        /// </summary>
        private readonly IErrorLogger _errorLogger;
        /// <summary>
        /// Used only to read the current request's host name when a caller passes none. Outside an
        /// HTTP request HttpContext is null, so the host resolves to null and production settings
        /// are chosen.
        /// </summary>
        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;

        /// <summary>
        /// Stores the four dependencies as given, without validating them or reading configuration.
        /// A missing or malformed mail setting therefore shows up only when a send method runs, and
        /// then as a false result.
        /// </summary>
        public EmailService(IConfiguration configuration, ILogger<EmailService> logger, IErrorLogger errorLogger, Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor)
        {
            _configuration = configuration;
            _logger = logger;
            _errorLogger = errorLogger;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Global switch shared by all send methods. GetValue&lt;bool&gt; yields false when the key
        /// is absent, so a configuration without AuthSettings:EnableSmsEmail sends nothing. Every
        /// method still reports true in that case, which lets callers treat a switched-off system
        /// like a successful send.
        /// </summary>
        private bool IsEmailEnabled()
        {
            return _configuration.GetValue<bool>("AuthSettings:EnableSmsEmail");
        }

        private void AddConfigCc(MailMessage mailMessage, IConfigurationSection configSection)
        {
            var cc = configSection["Cc"];
            // A missing or empty Cc key leaves the message unchanged. Copies are optional for
            // every method except the auto-order alert, which reads the same key as its recipient
            // list.
            if (!string.IsNullOrEmpty(cc))
            {
                var ccAddresses = cc.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var ccAddress in ccAddresses)
                {
                    var trimmedCc = ccAddress.Trim();
                    // Checking both lists keeps a configured address from being copied twice and
                    // from being copied on a mail already addressed to it.
                    if (!mailMessage.CC.Any(x => x.Address.Equals(trimmedCc, StringComparison.OrdinalIgnoreCase)) && 
                        !mailMessage.To.Any(x => x.Address.Equals(trimmedCc, StringComparison.OrdinalIgnoreCase)))
                    {
                        mailMessage.CC.Add(new MailAddress(trimmedCc));
                    }
                }
            }
        }

        /// <summary>
        /// Mails a login one-time code to the user's own address, greeting the user by full name.
        /// It goes to that single recipient, with no copies. It returns false without
        /// opening an SMTP connection when the user has no address.
        /// </summary>
        public async Task<bool> SendOtpEmailAsync(User user, string otpCode, string hostName = null)
        {
            // This runs before any recipient check, so with sending off the method returns true
            // even for a user who has no address.
            if (!IsEmailEnabled())
            {
                _logger.LogInformation($"Email sending is disabled. Skipping OTP email to {user.Email}.");
                return true;
            }

            // Null is folded into empty so that one IsNullOrEmpty test covers both cases.
            var toEmail = user.Email ?? "";
            
            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogWarning("To email address is empty or null. Email will not be sent.");
                return false;
            }

            // The fallback name is used only in the greeting. Without it, HtmlEncode of a null
            // name would leave the greeting with no name.
            var userName = user.FullName ?? "User";

            try
            {
                // A caller outside an HTTP request, such as a scheduled job, can pass the host
                // explicitly. Otherwise the current request's host name is used without its port,
                // and with no request it stays null.
                if (string.IsNullOrEmpty(hostName))
                {
                    hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
                }

                _logger.LogInformation($"Sending OTP email to {toEmail} for host: {hostName}");

                // Development settings are chosen when the host contains devteam.example, compared
                // case-sensitively because Contains is ordinal, or equals localhost in any case.
                // Example: "api.devteam.example" and "LOCALHOST" pick EmailSettings_Dev, while
                // "Api.Devteam.Example" and a null host pick EmailSettings.
                bool isDevDomain = hostName != null && (hostName.Contains("devteam.example") || hostName.Equals("localhost", StringComparison.OrdinalIgnoreCase));
                string preferredKey = isDevDomain ? "EmailSettings_Dev" : "EmailSettings";

                var emailSection = _configuration.GetSection(preferredKey);
                // A dev host whose EmailSettings_Dev section is absent falls back to
                // EmailSettings. Exists() is false only when the section has neither a value nor
                // children. A missing production section has no fallback, and the reads below then
                // return null.
                if (!emailSection.Exists() && isDevDomain)
                {
                    emailSection = _configuration.GetSection("EmailSettings");
                }

                // Port defaults to 25 and EnableSsl to false only when the key is missing. A value
                // that is present but malformed makes int.Parse or bool.Parse throw, and the catch
                // below turns that into a false result. bool.Parse accepts "true" or "false" in
                // any letter case, but not "1" or "yes".
                var smtpHost = emailSection["Host"];
                var smtpPort = int.Parse(emailSection["Port"] ?? "25");
                var enableSsl = bool.Parse(emailSection["EnableSsl"] ?? "false");
                var username = emailSection["Username"];
                var password = emailSection["Password"];
                var fromEmail = emailSection["From"];

                // The using block disposes the client once the awaited send finishes, whether it
                // succeeds or throws.
                using (var client = new SmtpClient(smtpHost, smtpPort))
                {
                    client.EnableSsl = enableSsl;
                    // UseDefaultCredentials is set to false before Credentials is assigned,
                    // because the setter replaces Credentials; assigning in the other order would
                    // wipe the configured user name and password. With no Username configured, the
                    // process's default network credentials are used instead.
                    if (!string.IsNullOrEmpty(username))
                    {
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(username, password);
                    }
                    else
                    {
                        client.UseDefaultCredentials = true;
                    }

                    // The user's name is HTML-encoded before it goes into the markup, so
                    // characters such as < or & in a name display as text. The line stating a
                    // five-minute validity is fixed text and is not tied to any value in this
                    // class.
                    var body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 5px;'>
                            <h2 style='color: #0056b3;'>Hello {WebUtility.HtmlEncode(userName)},</h2>
                            <p>Your One-Time Password (OTP) for logging into Brinebex is:</p>
                            <div style='background-color: #f8f9fa; padding: 15px; text-align: center; border-radius: 4px;'>
                                <span style='font-size: 24px; font-weight: bold; letter-spacing: 5px; color: #333;'>{otpCode}</span>
                            </div>
                            <p>This OTP is valid for 5 minutes. Please do not share this code with anyone.</p>
                            <hr style='border: 0; border-top: 1px solid #eee; margin: 20px 0;' />
                            <p style='font-size: 12px; color: #777;'>Sent from Brinebex System. If you didn't request this, please ignore this email.</p>
                        </div>";

                    // new MailAddress(fromEmail) throws when From is missing or is not a parseable
                    // address. Like every other failure in the try block, that becomes a logged
                    // false result.
                    var mailMessage = new MailMessage
                    {
                        From = new MailAddress(fromEmail),
                        Subject = "Your Login OTP - Brinebex",
                        Body = body,
                        IsBodyHtml = true
                    };

                    // The login code goes to the user alone: no configured copy addresses.
                    mailMessage.To.Add(toEmail);

                    // Awaited inside the using block so that the client is not disposed while the
                    // send is still running.
                    await client.SendMailAsync(mailMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Configuration parsing, address parsing and SMTP errors all land here. The
                // exception is written to both loggers and swallowed, so callers learn of it only
                // from the false result.
                _logger.LogError(ex, $"Error sending OTP email to {toEmail}");
                await _errorLogger.LogErrorAsync(ex, "EmailService.SendOtpEmailAsync", $"To: {toEmail}");
                return false;
            }
        }
        /// <summary>
        /// Confirms a placed order to the customer passed as doctor and copies the sales executive
        /// together with the manager and marketing addresses held on the executive's record.
        /// salesExecutive may be null: the body then names System as the placer and no executive
        /// addresses are copied.
        /// </summary>
        public async Task<bool> SendOrderSuccessEmailAsync(User? salesExecutive, User doctor, OrderResponseDto order, string hostName = null)
        {
            // As in every method, switching sending off short-circuits to true before any
            // recipient is examined.
            if (!IsEmailEnabled())
            {
                _logger.LogInformation($"Email sending is disabled. Skipping Order Success email for {order.OrderNumber} to {doctor.Email}.");
                return true;
            }

            // Both a null and an empty address fail the check below, so the order email is skipped
            // and false is returned before the try block.
            var toEmail = doctor.Email;

            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogWarning("To email address is empty or null. Email will not be sent.");
                return false;
            }

            try
            {
                // Host and section resolution follow the same rules as the login-code method, so a
                // confirmation raised outside a request uses production settings unless the caller
                // passes a host.
                if (string.IsNullOrEmpty(hostName))
                {
                    hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
                }

                _logger.LogInformation($"Sending Order Success email for Order {order.OrderNumber} to {toEmail} for host: {hostName}");

                // The same dev-host test as elsewhere: contains devteam.example (case-sensitive)
                // or equals localhost (any case).
                bool isDevDomain = hostName != null && (hostName.Contains("devteam.example") || hostName.Equals("localhost", StringComparison.OrdinalIgnoreCase));
                string preferredKey = isDevDomain ? "EmailSettings_Dev" : "EmailSettings";

                var emailSection = _configuration.GetSection(preferredKey);
                if (!emailSection.Exists() && isDevDomain)
                {
                    emailSection = _configuration.GetSection("EmailSettings");
                }

                var smtpHost = emailSection["Host"];
                // A missing Port falls back to 25, while a non-numeric value throws and the
                // confirmation is reported as not sent.
                var smtpPort = int.Parse(emailSection["Port"] ?? "25");
                var enableSsl = bool.Parse(emailSection["EnableSsl"] ?? "false");
                var username = emailSection["Username"];
                var password = emailSection["Password"];
                var fromEmail = emailSection["From"];

                using (var client = new SmtpClient(smtpHost, smtpPort))
                {
                    // Uses the same credential rule as the other methods: an explicit user name
                    // and password when Username is set, otherwise the default network
                    // credentials.
                    client.EnableSsl = enableSsl;
                    if (!string.IsNullOrEmpty(username))
                    {
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(username, password);
                    }
                    else
                    {
                        client.UseDefaultCredentials = true;
                    }

                    // One table row is appended per order item. An empty Items list leaves the
                    // table body empty, but the totals still render. Price and TotalPrice are
                    // printed as supplied, not recalculated from Quantity, and N2 formatting
                    // follows the current culture.
                    var itemsHtml = "";
                    foreach (var item in order.Items)
                    {
                        itemsHtml += $@"
                            <tr>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: left;'>{WebUtility.HtmlEncode(item.ProductName)}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: center;'>{item.Quantity}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: right;'>₹{item.Price:N2}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: right;'>₹{item.TotalPrice:N2}</td>
                            </tr>";
                    }

                    // The subtotal is rebuilt as TotalAmount plus DiscountAmount, treating
                    // TotalAmount as the amount after discount. Example: TotalAmount 900 with
                    // DiscountAmount 100 prints Subtotal 1,000.00, Discount -100.00 and Grand
                    // Total 900.00, each prefixed by the rupee sign, with separators set by
                    // culture. The notes block appears only when Notes is non-empty, and its text
                    // is HTML-encoded.
                    var body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 8px; max-width: 650px; color: #333;'>
                            <div style='text-align: center; margin-bottom: 20px;'>
                                <h2 style='color: #28a745; margin: 0;'>Order Placed Successfully!</h2>
                                <p style='color: #666;'>Thank you for choosing Brinebex</p>
                            </div>

                            <p>Hello <strong>{WebUtility.HtmlEncode(doctor.FullName)}</strong>,</p>
                            <p>Your order has been placed successfully. Below are the order details:</p>
                            
                            <div style='background-color: #f8f9fa; padding: 15px; border-radius: 6px; margin-bottom: 20px; border-left: 4px solid #28a745;'>
                                <table style='width: 100%; border-collapse: collapse;'>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Order Number:</strong></td>
                                        <td style='padding: 4px 0;'>{order.OrderNumber}</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Order Date:</strong></td>
                                        <td style='padding: 4px 0;'>{order.OrderDate:dd MMM yyyy HH:mm}</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Payment Method:</strong></td>
                                        <td style='padding: 4px 0;'>{WebUtility.HtmlEncode(order.PaymentMethod)}</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Placed By:</strong></td>
                                        <td style='padding: 4px 0;'>{(salesExecutive != null ? WebUtility.HtmlEncode(salesExecutive.FullName) + " (Sales Executive)" : "System")}</td>
                                    </tr>
                                </table>
                            </div>

                            <h3 style='border-bottom: 2px solid #eee; padding-bottom: 10px;'>Order Summary</h3>
                            <table style='width: 100%; border-collapse: collapse; margin-bottom: 20px;'>
                                <thead>
                                    <tr style='background-color: #f1f1f1;'>
                                        <th style='padding: 10px; text-align: left;'>Product</th>
                                        <th style='padding: 10px; text-align: center;'>Qty</th>
                                        <th style='padding: 10px; text-align: right;'>Price</th>
                                        <th style='padding: 10px; text-align: right;'>Total</th>
                                    </tr>
                                </thead>
                                <tbody>
                                    {itemsHtml}
                                </tbody>
                                <tfoot>
                                    <tr>
                                        <td colspan='3' style='padding: 10px; text-align: right;'><strong>Subtotal:</strong></td>
                                        <td style='padding: 10px; text-align: right;'>₹{(order.TotalAmount + order.DiscountAmount):N2}</td>
                                    </tr>
                                    <tr>
                                        <td colspan='3' style='padding: 10px; text-align: right; color: #dc3545;'><strong>Discount:</strong></td>
                                        <td style='padding: 10px; text-align: right; color: #dc3545;'>-₹{order.DiscountAmount:N2}</td>
                                    </tr>
                                    <tr style='font-size: 18px; font-weight: bold;'>
                                        <td colspan='3' style='padding: 10px; text-align: right; border-top: 2px solid #eee;'>Grand Total:</td>
                                        <td style='padding: 10px; text-align: right; color: #28a745; border-top: 2px solid #eee;'>₹{order.TotalAmount:N2}</td>
                                    </tr>
                                </tfoot>
                            </table>

                            {(string.IsNullOrEmpty(order.Notes) ? "" : $"<div style='margin-bottom: 20px;'><strong>Notes:</strong> <p style='margin: 5px 0; color: #666;'>{WebUtility.HtmlEncode(order.Notes)}</p></div>")}


                            <hr style='border: 0; border-top: 1px solid #eee; margin: 25px 0;' />
                            <p style='font-size: 12px; color: #777; text-align: center;'>Sent from Brinebex System. This is an automated email, please do not reply.</p>
                        </div>";

                    // The subject carries the order number, so successive confirmations to one
                    // customer can be told apart.
                    var mailMessage = new MailMessage
                    {
                        From = new MailAddress(fromEmail),
                        Subject = $"Order Placed - {order.OrderNumber} - Brinebex",
                        Body = body,
                        IsBodyHtml = true
                    };

                    // The customer goes into To before either copy list is built, so both the
                    // configured copies and the executive copies can skip that address.
                    mailMessage.To.Add(toEmail);
                    // The configured copies are added first. The executive loop below compares
                    // only against the customer's address.
                    AddConfigCc(mailMessage, emailSection);

                    // Collecting into a case-insensitive set means an address stored in two
                    // fields, for example in Email and in RmEmailId, is copied once. Values are
                    // trimmed before they are added, and blank fields are ignored.
                    var ccEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    
                    if (salesExecutive != null)
                    {
                        if (!string.IsNullOrWhiteSpace(salesExecutive.Email)) ccEmails.Add(salesExecutive.Email.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.RmEmailId)) ccEmails.Add(salesExecutive.RmEmailId.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.ZmEmailId)) ccEmails.Add(salesExecutive.ZmEmailId.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing1EmailId)) ccEmails.Add(salesExecutive.Marketing1EmailId.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing2EmailId)) ccEmails.Add(salesExecutive.Marketing2EmailId.Trim());
                    }

                    foreach (var cc in ccEmails)
                    {
                        // The customer is excluded case-insensitively, so a customer who is also
                        // recorded as the executive's own address is not copied on their own
                        // confirmation.
                        if (!string.Equals(cc, toEmail, StringComparison.OrdinalIgnoreCase))
                        {
                            mailMessage.CC.Add(new MailAddress(cc));
                        }
                    }

                    await client.SendMailAsync(mailMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The order number is logged next to the recipient so a failed confirmation can be
                // matched to its order.
                _logger.LogError(ex, $"Error sending Order Success email for Order {order.OrderNumber} to {toEmail}");
                await _errorLogger.LogErrorAsync(ex, "EmailService.SendOrderSuccessEmailAsync", $"To: {toEmail}, Order: {order.OrderNumber}");
                return false;
            }
        }

        /// <summary>
        /// Tells the address stored in the executive's ScmEmailId field that a newly registered
        /// customer is awaiting approval, and copies the executive and the addresses on the
        /// executive's record. The customer's details appear only in the body; the customer is not
        /// a recipient.
        /// </summary>
        public async Task<bool> SendCustomerAddedEmailAsync(User customer, User? salesExecutive, string hostName = null)
        {
            if (!IsEmailEnabled())
            {
                _logger.LogInformation($"Email sending is disabled. Skipping Customer Added email for {customer.FullName}.");
                return true;
            }

            // With a null executive or an empty ScmEmailId the recipient is empty, and the check
            // below returns false without sending.
            var toEmail = salesExecutive?.ScmEmailId ?? "";

            try
            {
                // This check sits inside the try block, unlike in the login-code method, but it
                // only logs and returns, so the result is the same.
                if (string.IsNullOrEmpty(toEmail))
                {
                    _logger.LogWarning($"Cannot send Customer Added email: SCM Email ID is missing for Sales Executive {salesExecutive?.FullName ?? "Unknown"}.");
                    return false;
                }

                if (string.IsNullOrEmpty(hostName))
                {
                    hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
                }

                _logger.LogInformation($"Sending Customer Added email to SCM {toEmail} for host: {hostName}");

                // The same host rule as elsewhere decides between dev and production settings,
                // including the fallback when EmailSettings_Dev is absent.
                bool isDevDomain = hostName != null && (hostName.Contains("devteam.example") || hostName.Equals("localhost", StringComparison.OrdinalIgnoreCase));
                string preferredKey = isDevDomain ? "EmailSettings_Dev" : "EmailSettings";

                var emailSection = _configuration.GetSection(preferredKey);
                if (!emailSection.Exists() && isDevDomain)
                {
                    emailSection = _configuration.GetSection("EmailSettings");
                }

                var smtpHost = emailSection["Host"];
                var smtpPort = int.Parse(emailSection["Port"] ?? "25");
                var enableSsl = bool.Parse(emailSection["EnableSsl"] ?? "false");
                var username = emailSection["Username"];
                var password = emailSection["Password"];
                var fromEmail = emailSection["From"];

                using (var client = new SmtpClient(smtpHost, smtpPort))
                {
                    client.EnableSsl = enableSsl;
                    if (!string.IsNullOrEmpty(username))
                    {
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(username, password);
                    }
                    else
                    {
                        client.UseDefaultCredentials = true;
                    }

                    // Name, mobile, email and company are HTML-encoded. Only CompanyName has an
                    // N/A fallback; the other fields render blank when null.
                    var body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 8px; max-width: 650px; color: #333;'>
                            <div style='text-align: center; margin-bottom: 20px;'>
                                <h2 style='color: #007bff; margin: 0;'>New Customer Registration</h2>
                                <p style='color: #666;'>Action Required for Approval</p>
                            </div>

                            <p>Hello <strong>SCM Team</strong>,</p>
                            <p>A new customer has registered on Brinebex and is pending approval.</p>
                            
                            <div style='background-color: #f8f9fa; padding: 15px; border-radius: 6px; margin: 20px 0; border-left: 4px solid #007bff;'>
                                <p style='margin: 0;'><strong>Customer Details:</strong></p>
                                <p style='margin: 5px 0 0 0;'>Name: {WebUtility.HtmlEncode(customer.FullName)}</p>
                                <p style='margin: 5px 0 0 0;'>Mobile: {WebUtility.HtmlEncode(customer.MobileNumber)}</p>
                                <p style='margin: 5px 0 0 0;'>Email: {WebUtility.HtmlEncode(customer.Email)}</p>
                                <p style='margin: 5px 0 0 0;'>Company: {WebUtility.HtmlEncode(customer.CompanyName ?? "N/A")}</p>
                            </div>

                            <p>Please log in to the panel to review and approve this customer.</p>

                            <hr style='border: 0; border-top: 1px solid #eee; margin: 25px 0;' />
                            <p style='font-size: 12px; color: #777; text-align: center;'>Sent from Brinebex System. This is an automated email, please do not reply.</p>
                        </div>";

                    var mailMessage = new MailMessage
                    {
                        From = new MailAddress(fromEmail),
                        Subject = "New Customer Registration - Pending Approval - Brinebex",
                        Body = body,
                        IsBodyHtml = true
                    };

                    // The ScmEmailId address is the only To entry, and every copy list is checked
                    // against it.
                    mailMessage.To.Add(toEmail);
                    AddConfigCc(mailMessage, emailSection);

                    // Built the same way as in the order confirmation: the executive's own address
                    // plus RM, ZM and both marketing addresses, trimmed and de-duplicated
                    // case-insensitively.
                    var ccEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    
                    if (salesExecutive != null)
                    {
                        if (!string.IsNullOrWhiteSpace(salesExecutive.Email)) ccEmails.Add(salesExecutive.Email.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.RmEmailId)) ccEmails.Add(salesExecutive.RmEmailId.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.ZmEmailId)) ccEmails.Add(salesExecutive.ZmEmailId.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing1EmailId)) ccEmails.Add(salesExecutive.Marketing1EmailId.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing2EmailId)) ccEmails.Add(salesExecutive.Marketing2EmailId.Trim());
                    }

                    foreach (var cc in ccEmails)
                    {
                        // An executive record whose own Email equals its ScmEmailId therefore
                        // appears only in To and not again in CC.
                        if (!string.Equals(cc, toEmail, StringComparison.OrdinalIgnoreCase))
                        {
                            mailMessage.CC.Add(new MailAddress(cc));
                        }
                    }

                    await client.SendMailAsync(mailMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Only the recipient is logged, since no order number exists for a registration.
                _logger.LogError(ex, $"Error sending Customer Added email to SCM {toEmail}");
                await _errorLogger.LogErrorAsync(ex, "EmailService.SendCustomerAddedEmailAsync Email Send Fail", $"To: {toEmail}");
                return false;
            }
        }

        /// <summary>
        /// Tells a customer that the account has been approved, copying the executive and the
        /// addresses on the executive's record as the order confirmation does. A null
        /// salesExecutive simply means no executive copies are added.
        /// </summary>
        public async Task<bool> SendCustomerApprovedEmailAsync(User customer, User? salesExecutive, string hostName = null)
        {
            if (!IsEmailEnabled())
            {
                _logger.LogInformation($"Email sending is disabled. Skipping Customer Approved email to {customer.Email}.");
                return true;
            }

            // The customer's own address is the only To entry. Null is turned into empty for the
            // check inside the try block.
            var toEmail = customer.Email ?? "";

            try
            {
                if (string.IsNullOrEmpty(toEmail))
                {
                    _logger.LogWarning($"Cannot send Customer Approved email: Customer {customer.FullName} has no email.");
                    return false;
                }

                if (string.IsNullOrEmpty(hostName))
                {
                    hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
                }

                _logger.LogInformation($"Sending Customer Approved email to {toEmail} for host: {hostName}");

                // Host resolution and section choice repeat the shared rules, so an approval
                // triggered from a localhost request uses EmailSettings_Dev when that section
                // exists.
                bool isDevDomain = hostName != null && (hostName.Contains("devteam.example") || hostName.Equals("localhost", StringComparison.OrdinalIgnoreCase));
                string preferredKey = isDevDomain ? "EmailSettings_Dev" : "EmailSettings";

                var emailSection = _configuration.GetSection(preferredKey);
                if (!emailSection.Exists() && isDevDomain)
                {
                    emailSection = _configuration.GetSection("EmailSettings");
                }

                var smtpHost = emailSection["Host"];
                var smtpPort = int.Parse(emailSection["Port"] ?? "25");
                var enableSsl = bool.Parse(emailSection["EnableSsl"] ?? "false");
                var username = emailSection["Username"];
                var password = emailSection["Password"];
                var fromEmail = emailSection["From"];

                using (var client = new SmtpClient(smtpHost, smtpPort))
                {
                    client.EnableSsl = enableSsl;
                    if (!string.IsNullOrEmpty(username))
                    {
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(username, password);
                    }
                    else
                    {
                        client.UseDefaultCredentials = true;
                    }

                    // Email and MobileNumber fall back to N/A in the body. Email cannot actually
                    // be null by this point, because a missing address has already returned false.
                    var body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 8px; max-width: 650px; color: #333;'>
                            <div style='text-align: center; margin-bottom: 20px;'>
                                <h2 style='color: #28a745; margin: 0;'>Account Approved Successfully!</h2>
                                <p style='color: #666;'>Welcome to Brinebex</p>
                            </div>

                            <p>Hello <strong>{WebUtility.HtmlEncode(customer.FullName)}</strong>,</p>
                            <p>Congratulations! Your account has been registered and approved successfully. You can now login to Brinebex using your credentials and start placing orders.</p>

                            <div style='background-color: #f8f9fa; padding: 15px; border-radius: 6px; margin: 20px 0; border-left: 4px solid #28a745;'>
                                <p style='margin: 0;'><strong>Account Details:</strong></p>
                                <p style='margin: 5px 0 0 0;'>Name: {WebUtility.HtmlEncode(customer.FullName)}</p>
                                <p style='margin: 5px 0 0 0;'>Email: {WebUtility.HtmlEncode(customer.Email ?? "N/A")}</p>
                                <p style='margin: 5px 0 0 0;'>Mobile: {WebUtility.HtmlEncode(customer.MobileNumber ?? "N/A")}</p>
                            </div>

                            <hr style='border: 0; border-top: 1px solid #eee; margin: 25px 0;' />
                            <p style='font-size: 12px; color: #777; text-align: center;'>Sent from Brinebex System. This is an automated email, please do not reply.</p>
                        </div>";

                    var mailMessage = new MailMessage
                    {
                        From = new MailAddress(fromEmail),
                        Subject = "Account Approved - Brinebex",
                        Body = body,
                        IsBodyHtml = true
                    };

                    // The customer is added before AddConfigCc so a configured copy address equal
                    // to the customer's address is skipped.
                    mailMessage.To.Add(toEmail);
                    AddConfigCc(mailMessage, emailSection);

                    // Copies come from the executive record only. The customer's own fields are
                    // not consulted for copies.
                    var ccEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    
                    if (salesExecutive != null)
                    {
                        if (!string.IsNullOrWhiteSpace(salesExecutive.Email)) ccEmails.Add(salesExecutive.Email.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.RmEmailId)) ccEmails.Add(salesExecutive.RmEmailId.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.ZmEmailId)) ccEmails.Add(salesExecutive.ZmEmailId.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing1EmailId)) ccEmails.Add(salesExecutive.Marketing1EmailId.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing2EmailId)) ccEmails.Add(salesExecutive.Marketing2EmailId.Trim());
                    }

                    foreach (var cc in ccEmails)
                    {
                        // Excluding the To address stops a customer who also appears on the
                        // executive record from receiving the mail twice.
                        if (!string.Equals(cc, toEmail, StringComparison.OrdinalIgnoreCase))
                        {
                            mailMessage.CC.Add(new MailAddress(cc));
                        }
                    }

                    await client.SendMailAsync(mailMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error sending Customer Approved email to {toEmail}");
                // The label differs from the method name by a suffix, which lets these entries be
                // searched separately from the other send methods in the error log.
                await _errorLogger.LogErrorAsync(ex, "EmailService.SendCustomerApprovedEmailAsync Email Send Fail", $"To: {toEmail}");
                return false;
            }
        }

        /// <summary>
        /// Asks the executive's marketing contacts to approve a placed order. Marketing1EmailId and
        /// Marketing2EmailId become the To list, while the executive, RM and ZM addresses are
        /// copied. A null salesExecutive leaves no recipients, and the method returns false.
        /// </summary>
        public async Task<bool> SendOrderPendingApprovalEmailAsync(User? salesExecutive, User doctor, OrderResponseDto order, string hostName = null)
        {
            if (!IsEmailEnabled())
            {
                _logger.LogInformation($"Email sending is disabled. Skipping Order Pending Approval email for {order.OrderNumber}.");
                return true;
            }

            // The case-insensitive set keeps an address held in both marketing fields from
            // appearing twice in To.
            var toEmailsList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (salesExecutive != null)
            {
                if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing1EmailId)) toEmailsList.Add(salesExecutive.Marketing1EmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing2EmailId)) toEmailsList.Add(salesExecutive.Marketing2EmailId.Trim());
            }

            // Both this check and the enabled check run before the try block, so with no marketing
            // address nothing is logged to the error logger and false is returned.
            if (toEmailsList.Count == 0)
            {
                _logger.LogWarning($"Cannot send First Order Pending Approval email: No Marketing emails found for Sales Executive {salesExecutive?.FullName ?? "Unknown"}.");
                return false;
            }

            try
            {
                if (string.IsNullOrEmpty(hostName))
                {
                    hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
                }

                // The same host rule decides the settings section. Unlike the other send methods,
                // this one writes no information log before sending.
                bool isDevDomain = hostName != null && (hostName.Contains("devteam.example") || hostName.Equals("localhost", StringComparison.OrdinalIgnoreCase));
                string preferredKey = isDevDomain ? "EmailSettings_Dev" : "EmailSettings";

                var emailSection = _configuration.GetSection(preferredKey);
                if (!emailSection.Exists() && isDevDomain)
                {
                    emailSection = _configuration.GetSection("EmailSettings");
                }

                var smtpHost = emailSection["Host"];
                var smtpPort = int.Parse(emailSection["Port"] ?? "25");
                var enableSsl = bool.Parse(emailSection["EnableSsl"] ?? "false");
                var username = emailSection["Username"];
                var password = emailSection["Password"];
                var fromEmail = emailSection["From"];

                using (var client = new SmtpClient(smtpHost, smtpPort))
                {
                    client.EnableSsl = enableSsl;
                    if (!string.IsNullOrEmpty(username))
                    {
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(username, password);
                    }
                    else
                    {
                        client.UseDefaultCredentials = true;
                    }

                    // Rows are built exactly as in the order confirmation: encoded product name,
                    // quantity, and the item's unit and line prices with N2 formatting.
                    var itemsHtml = "";
                    foreach (var item in order.Items)
                    {
                        itemsHtml += $@"
                            <tr>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: left;'>{WebUtility.HtmlEncode(item.ProductName)}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: center;'>{item.Quantity}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: right;'>₹{item.Price:N2}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: right;'>₹{item.TotalPrice:N2}</td>
                            </tr>";
                    }

                    // Shares the confirmation's totals layout, with Subtotal equal to TotalAmount
                    // plus DiscountAmount. It adds the customer's name with CustomerCode, or N/A
                    // when the code is null, and keeps the encoded Notes block only when Notes is
                    // non-empty.
                    var body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 8px; max-width: 650px; color: #333;'>
                            <div style='text-align: center; margin-bottom: 20px;'>
                                <h2 style='color: #ffc107; margin: 0;'>Order Placed - Pending Approval</h2>
                                <p style='color: #666;'>Action Required</p>
                            </div>

                            <p>Hello <strong>Marketing Team</strong>,</p>
                            <p>A new order has been placed by <strong>{WebUtility.HtmlEncode(doctor.FullName)}</strong> and is pending approval.</p>
                            
                            <div style='background-color: #fff3cd; padding: 15px; border-radius: 6px; margin-bottom: 20px; border-left: 4px solid #ffc107;'>
                                <table style='width: 100%; border-collapse: collapse;'>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Order Number:</strong></td>
                                        <td style='padding: 4px 0;'>{order.OrderNumber}</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Customer:</strong></td>
                                        <td style='padding: 4px 0;'>{WebUtility.HtmlEncode(doctor.FullName)} ({WebUtility.HtmlEncode(doctor.CustomerCode ?? "N/A")})</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Order Date:</strong></td>
                                        <td style='padding: 4px 0;'>{order.OrderDate:dd MMM yyyy HH:mm}</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Placed By:</strong></td>
                                        <td style='padding: 4px 0;'>{(salesExecutive != null ? WebUtility.HtmlEncode(salesExecutive.FullName) + " (Sales Executive)" : "System")}</td>
                                    </tr>
                                </table>
                            </div>

                            <h3 style='border-bottom: 2px solid #eee; padding-bottom: 10px;'>Order Summary</h3>
                            <table style='width: 100%; border-collapse: collapse; margin-bottom: 20px;'>
                                <thead>
                                    <tr style='background-color: #f1f1f1;'>
                                        <th style='padding: 10px; text-align: left;'>Product</th>
                                        <th style='padding: 10px; text-align: center;'>Qty</th>
                                        <th style='padding: 10px; text-align: right;'>Price</th>
                                        <th style='padding: 10px; text-align: right;'>Total</th>
                                    </tr>
                                </thead>
                                <tbody>
                                    {itemsHtml}
                                </tbody>
                                <tfoot>
                                    <tr>
                                        <td colspan='3' style='padding: 10px; text-align: right;'><strong>Subtotal:</strong></td>
                                        <td style='padding: 10px; text-align: right;'>₹{(order.TotalAmount + order.DiscountAmount):N2}</td>
                                    </tr>
                                    <tr>
                                        <td colspan='3' style='padding: 10px; text-align: right; color: #dc3545;'><strong>Discount:</strong></td>
                                        <td style='padding: 10px; text-align: right; color: #dc3545;'>-₹{order.DiscountAmount:N2}</td>
                                    </tr>
                                    <tr style='font-size: 18px; font-weight: bold;'>
                                        <td colspan='3' style='padding: 10px; text-align: right; border-top: 2px solid #eee;'>Grand Total:</td>
                                        <td style='padding: 10px; text-align: right; color: #28a745; border-top: 2px solid #eee;'>₹{order.TotalAmount:N2}</td>
                                    </tr>
                                </tfoot>
                            </table>

                            {(string.IsNullOrEmpty(order.Notes) ? "" : $"<div style='margin-bottom: 20px;'><strong>Notes:</strong> <p style='margin: 5px 0; color: #666;'>{WebUtility.HtmlEncode(order.Notes)}</p></div>")}

                            <hr style='border: 0; border-top: 1px solid #eee; margin: 25px 0;' />
                            <p style='font-size: 12px; color: #777; text-align: center;'>Sent from Brinebex System. This is an automated email, please do not reply.</p>
                        </div>";

                    // The subject carries no order number, so approvers identify the order from
                    // the body.
                    var mailMessage = new MailMessage
                    {
                        From = new MailAddress(fromEmail),
                        Subject = "Order Placed - Pending Approval",
                        Body = body,
                        IsBodyHtml = true
                    };

                    // Every marketing address goes into To before AddConfigCc runs, so configured
                    // copies matching either marketing address are skipped.
                    foreach (var email in toEmailsList)
                    {
                        mailMessage.To.Add(email);
                    }
                    AddConfigCc(mailMessage, emailSection);

                    // The marketing fields are left out of this set, because those addresses are
                    // already recipients.
                    var ccEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    
                    if (salesExecutive != null)
                    {
                        if (!string.IsNullOrWhiteSpace(salesExecutive.Email)) ccEmails.Add(salesExecutive.Email.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.RmEmailId)) ccEmails.Add(salesExecutive.RmEmailId.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.ZmEmailId)) ccEmails.Add(salesExecutive.ZmEmailId.Trim());
                        // Marketing emails are already in the 'To' list
                    }

                    foreach (var cc in ccEmails)
                    {
                        // The exclusion checks the whole To set, since there may be two
                        // recipients. Contains uses the set's case-insensitive comparer.
                        if (!toEmailsList.Contains(cc))
                        {
                            mailMessage.CC.Add(new MailAddress(cc));
                        }
                    }

                    await client.SendMailAsync(mailMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                // No single recipient exists here, so the order number alone identifies the failed
                // mail. The error-log label names a different method from this one.
                _logger.LogError(ex, "Error sending First Order Pending Approval email");
                await _errorLogger.LogErrorAsync(ex, "EmailService.SendFirstOrderPendingApprovalEmailAsync", $"Order: {order.OrderNumber}");
                return false;
            }
        }

        /// <summary>
        /// Tells the customer an order has been approved, with the same copy rules as the order
        /// confirmation. It returns false when the customer has no address, checked inside the try
        /// block.
        /// </summary>
        public async Task<bool> SendOrderApprovedEmailAsync(User? salesExecutive, User doctor, OrderResponseDto order, string hostName = null)
        {
            if (!IsEmailEnabled())
            {
                _logger.LogInformation($"Email sending is disabled. Skipping Order Approved email for {order.OrderNumber} to {doctor.Email}.");
                return true;
            }

            // Null is turned into empty so the single IsNullOrEmpty check covers a customer with
            // no address.
            var toEmail = doctor.Email ?? "";

            try
            {
                if (string.IsNullOrEmpty(toEmail))
                {
                    _logger.LogWarning($"Cannot send Order Approved email: Doctor {doctor.FullName} has no email.");
                    return false;
                }

                if (string.IsNullOrEmpty(hostName))
                {
                    hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
                }

                _logger.LogInformation($"Sending Order Approved email for Order {order.OrderNumber} to {toEmail} for host: {hostName}");

                // Same host test and dev-section fallback as the other methods.
                bool isDevDomain = hostName != null && (hostName.Contains("devteam.example") || hostName.Equals("localhost", StringComparison.OrdinalIgnoreCase));
                string preferredKey = isDevDomain ? "EmailSettings_Dev" : "EmailSettings";

                var emailSection = _configuration.GetSection(preferredKey);
                if (!emailSection.Exists() && isDevDomain)
                {
                    emailSection = _configuration.GetSection("EmailSettings");
                }

                var smtpHost = emailSection["Host"];
                var smtpPort = int.Parse(emailSection["Port"] ?? "25");
                var enableSsl = bool.Parse(emailSection["EnableSsl"] ?? "false");
                var username = emailSection["Username"];
                var password = emailSection["Password"];
                var fromEmail = emailSection["From"];

                using (var client = new SmtpClient(smtpHost, smtpPort))
                {
                    client.EnableSsl = enableSsl;
                    if (!string.IsNullOrEmpty(username))
                    {
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(username, password);
                    }
                    else
                    {
                        client.UseDefaultCredentials = true;
                    }

                    // The item rows match those in the confirmation and pending-approval mails, so
                    // the three mails list the same lines for one order.
                    var itemsHtml = "";
                    foreach (var item in order.Items)
                    {
                        itemsHtml += $@"
                            <tr>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: left;'>{WebUtility.HtmlEncode(item.ProductName)}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: center;'>{item.Quantity}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: right;'>₹{item.Price:N2}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: right;'>₹{item.TotalPrice:N2}</td>
                            </tr>";
                    }

                    // Approval Date is the UTC time at which this body is built, not a value read
                    // from the order. Order Date is printed from the DTO as supplied. The totals
                    // repeat the confirmation's rule of TotalAmount plus DiscountAmount for the
                    // subtotal, and this mail adds a fixed line about tax.
                    var body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 8px; max-width: 650px; color: #333;'>
                            <div style='text-align: center; margin-bottom: 20px;'>
                                <h2 style='color: #28a745; margin: 0;'>Order Approved</h2>
                                <p style='color: #666;'>Your order is being processed</p>
                            </div>

                            <p>Hello <strong>{WebUtility.HtmlEncode(doctor.FullName)}</strong>,</p>
                            <p>Your order #{order.OrderNumber} has been approved and is now being processed.</p>
                            
                            <div style='background-color: #f8f9fa; padding: 15px; border-radius: 6px; margin-bottom: 20px; border-left: 4px solid #28a745;'>
                                <table style='width: 100%; border-collapse: collapse;'>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Order Number:</strong></td>
                                        <td style='padding: 4px 0;'>{order.OrderNumber}</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Order Date:</strong></td>
                                        <td style='padding: 4px 0;'>{order.OrderDate:dd MMM yyyy HH:mm}</td>
                                    </tr>
                                     <tr>
                                        <td style='padding: 4px 0;'><strong>Approval Date:</strong></td>
                                        <td style='padding: 4px 0;'>{DateTime.UtcNow:dd MMM yyyy HH:mm}</td>
                                    </tr>
                                </table>
                            </div>

                            <h3 style='border-bottom: 2px solid #eee; padding-bottom: 10px;'>Order Summary</h3>
                            <table style='width: 100%; border-collapse: collapse; margin-bottom: 20px;'>
                                <thead>
                                    <tr style='background-color: #f1f1f1;'>
                                        <th style='padding: 10px; text-align: left;'>Product</th>
                                        <th style='padding: 10px; text-align: center;'>Qty</th>
                                        <th style='padding: 10px; text-align: right;'>Price</th>
                                        <th style='padding: 10px; text-align: right;'>Total</th>
                                    </tr>
                                </thead>
                                <tbody>
                                    {itemsHtml}
                                </tbody>
                                <tfoot>
                                    <tr>
                                        <td colspan='3' style='padding: 10px; text-align: right;'><strong>Subtotal:</strong></td>
                                        <td style='padding: 10px; text-align: right;'>₹{(order.TotalAmount + order.DiscountAmount):N2}</td>
                                    </tr>
                                    <tr>
                                        <td colspan='3' style='padding: 10px; text-align: right; color: #dc3545;'><strong>Discount:</strong></td>
                                        <td style='padding: 10px; text-align: right; color: #dc3545;'>-₹{order.DiscountAmount:N2}</td>
                                    </tr>
                                    <tr style='font-size: 18px; font-weight: bold;'>
                                        <td colspan='3' style='padding: 10px; text-align: right; border-top: 2px solid #eee;'>Grand Total:</td>
                                        <td style='padding: 10px; text-align: right; color: #28a745; border-top: 2px solid #eee;'>₹{order.TotalAmount:N2}</td>
                                    </tr>
                                </tfoot>
                            </table>
                            <p style='font-size: 15px;'> <b> Note :</b> Prices are including of GST. </p>
                            <hr style='border: 0; border-top: 1px solid #eee; margin: 25px 0;' />
                            <p style='font-size: 12px; color: #777; text-align: center;'>Sent from Brinebex System. This is an automated email, please do not reply.</p>
                        </div>";

                    // The subject is fixed text without the order number.
                    var mailMessage = new MailMessage
                    {
                        From = new MailAddress(fromEmail),
                        Subject = "Order Placed - Approved",
                        Body = body,
                        IsBodyHtml = true
                    };

                    // To holds only the customer. AddConfigCc and the executive loop both skip
                    // that address.
                    mailMessage.To.Add(toEmail);
                    AddConfigCc(mailMessage, emailSection);

                    // Gathers the executive, RM, ZM and both marketing addresses into one set, so
                    // a person recorded in two roles is copied once.
                    var ccEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    
                    if (salesExecutive != null)
                    {
                        if (!string.IsNullOrWhiteSpace(salesExecutive.Email)) ccEmails.Add(salesExecutive.Email.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.RmEmailId)) ccEmails.Add(salesExecutive.RmEmailId.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.ZmEmailId)) ccEmails.Add(salesExecutive.ZmEmailId.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing1EmailId)) ccEmails.Add(salesExecutive.Marketing1EmailId.Trim());
                        if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing2EmailId)) ccEmails.Add(salesExecutive.Marketing2EmailId.Trim());
                    }

                    foreach (var cc in ccEmails)
                    {
                        if (!string.Equals(cc, toEmail, StringComparison.OrdinalIgnoreCase))
                        {
                            mailMessage.CC.Add(new MailAddress(cc));
                        }
                    }

                    await client.SendMailAsync(mailMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error sending Order Approved email for Order {order.OrderNumber} to {toEmail}");
                // Recipient and order number are both recorded to trace which approval mail
                // failed.
                await _errorLogger.LogErrorAsync(ex, "EmailService.SendOrderApprovedEmailAsync", $"To: {toEmail}, Order: {order.OrderNumber}");
                return false;
            }
        }

        /// <summary>
        /// Alerts the addresses configured under the chosen section's Cc key when a repeat order
        /// could not be generated for a customer. The caller-supplied reason and original order
        /// number are HTML-encoded into the body. No customer or executive address is used.
        /// </summary>
        public async Task<bool> SendAutoOrderGenerationFailedEmailAsync(User doctor, string reason, string originalOrderNumber, string hostName = null)
        {
            if (!IsEmailEnabled())
            {
                _logger.LogInformation($"Email sending is disabled. Skipping Auto Order Generation Failed email for {doctor.FullName}.");
                return true;
            }

            try
            {
                // Resolving the host first matters here, because the chosen section also supplies
                // the recipient list.
                if (string.IsNullOrEmpty(hostName))
                {
                    hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
                }

                _logger.LogInformation($"Sending Auto Order Generation Failed email for Doctor {doctor.FullName} to CC mentioned users.");

                // A dev host sends the alert to the dev section's Cc list, or to the production
                // list when EmailSettings_Dev is absent.
                bool isDevDomain = hostName != null && (hostName.Contains("devteam.example") || hostName.Equals("localhost", StringComparison.OrdinalIgnoreCase));
                string preferredKey = isDevDomain ? "EmailSettings_Dev" : "EmailSettings";

                var emailSection = _configuration.GetSection(preferredKey);
                if (!emailSection.Exists() && isDevDomain)
                {
                    emailSection = _configuration.GetSection("EmailSettings");
                }

                var smtpHost = emailSection["Host"];
                var smtpPort = int.Parse(emailSection["Port"] ?? "25");
                var enableSsl = bool.Parse(emailSection["EnableSsl"] ?? "false");
                var username = emailSection["Username"];
                var password = emailSection["Password"];
                var fromEmail = emailSection["From"];
                // Here the Cc value is the whole recipient list, not a copy list. AddConfigCc is
                // not called, so these addresses go to To instead.
                var ccEmails = emailSection["Cc"];

                // With no configured list there is no one to alert, so the method returns false
                // before any client is created.
                if (string.IsNullOrEmpty(ccEmails))
                {
                    _logger.LogWarning("CC mentioned user email is empty. Auto Order Generation Failed email will not be sent.");
                    return false;
                }

                using (var client = new SmtpClient(smtpHost, smtpPort))
                {
                    client.EnableSsl = enableSsl;
                    if (!string.IsNullOrEmpty(username))
                    {
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(username, password);
                    }
                    else
                    {
                        client.UseDefaultCredentials = true;
                    }

                    // The failure time is stamped as the current UTC time when the body is built
                    // and is labelled UTC in the text. CustomerCode falls back to N/A in the body.
                    var body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 8px; max-width: 650px; color: #333;'>
                            <div style='text-align: center; margin-bottom: 20px;'>
                                <h2 style='color: #dc3545; margin: 0;'>Auto Order Generation Failed</h2>
                                <p style='color: #666;'>Action Required</p>
                            </div>

                            <p>Hello,</p>
                            <p>An automatic order generation has failed for the following customer after successful payment of their previous order.</p>
                            
                            <div style='background-color: #f8d7da; padding: 15px; border-radius: 6px; margin: 20px 0; border-left: 4px solid #dc3545;'>
                                <p style='margin: 0;'><strong>Failure Details:</strong></p>
                                <p style='margin: 5px 0 0 0;'><strong>Customer Name:</strong> {WebUtility.HtmlEncode(doctor.FullName)}</p>
                                <p style='margin: 5px 0 0 0;'><strong>Customer Code:</strong> {WebUtility.HtmlEncode(doctor.CustomerCode ?? "N/A")}</p>
                                <p style='margin: 5px 0 0 0;'><strong>Original Order Number:</strong> {WebUtility.HtmlEncode(originalOrderNumber)}</p>
                                <p style='margin: 5px 0 0 0;'><strong>Reason for Failure:</strong> {WebUtility.HtmlEncode(reason)}</p>
                                <p style='margin: 5px 0 0 0;'><strong>Failure Date:</strong> {DateTime.UtcNow:dd MMM yyyy HH:mm} UTC</p>
                            </div>

                            <p>Please review the customer's account and take necessary action to ensure future orders can be generated correctly.</p>

                            <hr style='border: 0; border-top: 1px solid #eee; margin: 25px 0;' />
                            <p style='font-size: 12px; color: #777; text-align: center;'>Sent from Brinebex System. This is an automated email, please do not reply.</p>
                        </div>";

                    // A null CustomerCode interpolates as empty, leaving the subject ending after
                    // the dash.
                    var mailMessage = new MailMessage
                    {
                        From = new MailAddress(fromEmail),
                        Subject = $"Alert: Auto Order Generation Failed - {doctor.CustomerCode}",
                        Body = body,
                        IsBodyHtml = true
                    };

                    // Entries are split on commas and trimmed, with empty ones removed. Each one
                    // becomes a To address instead of a copy.
                    var ccAddresses = ccEmails.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    foreach (var ccAddress in ccAddresses)
                    {
                        mailMessage.To.Add(new MailAddress(ccAddress.Trim()));
                    }

                    // The message has only To recipients and no CC entries.
                    await client.SendMailAsync(mailMessage);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error sending Auto Order Generation Failed email for Doctor {doctor.FullName}");
                // The customer name and the original order number are recorded, since the
                // recipient list comes from configuration rather than from the call.
                await _errorLogger.LogErrorAsync(ex, "EmailService.SendAutoOrderGenerationFailedEmailAsync", $"Doctor: {doctor.FullName}, OriginalOrder: {originalOrderNumber}");
                return false;
            }
        }
    }
}
