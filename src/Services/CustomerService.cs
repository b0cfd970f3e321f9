/*
 * Manages customer accounts stored as User entities. It creates customers with their uploaded
 * documents and applies partial updates to their fields and files. It also soft-deletes customers,
 * maps them to response DTOs, runs the approval and rejection steps, and builds list views with
 * order statistics. Every public method returns a tuple whose first item is a success flag, and
 * the outer catch logs each exception and turns it into a failure message instead of rethrowing.
 * Uploaded files go to disk through the file service, and only the returned paths are stored on
 * the User. When a new upload replaces an older file, the older file is deleted only after
 * SaveChangesAsync has committed the new path. A failed save therefore leaves the record pointing
 * at a file that still exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorveLia_DataAccess.ErrorLogging;
using DorveLia_DataAccess.Repositories;
using DorveLia_Models.Common;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using ObneVex.Helpers;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    /// <summary>
    /// Service behind ICustomerService. Its dependencies are set once in the constructor and never
    /// reassigned, so one instance can serve its methods in any order without shared mutable state
    /// of its own.
    /// </summary>
    public class CustomerService : ICustomerService
    {
        /// <summary>
        /// Reads and writes customer rows. It is also used to load the sales executive who created
        /// a customer, because that person is looked up by the same GetByIdAsync.
        /// </summary>
        private readonly ICustomerRepository _customerRepository;
        /// <summary>
        /// Receives every exception that the catch blocks handle. Some calls also pass a user id so
        /// that a logged email failure can be tied to the customer.
        /// </summary>
        private readonly IErrorLogger _errorLogger;
        /// <summary>
        /// Saves uploaded content and returns a stored path, deletes files by path, and turns
        /// stored paths into URLs for responses. It has one SaveFileAsync overload for base64 text
        /// with a name and type, and another for a multipart form file.
        /// </summary>
        private readonly IFileService _fileService;
        /// <summary>
        /// Used only once, to add the first shipping address row when a customer is created. Later
        /// updates change only the shipping columns on the User itself.
        /// </summary>
        private readonly IProfileRepository _profileRepository;
        /// <summary>
        /// Turns the password text from a DTO into the value stored on User.PasswordHash, both on
        /// create and on update.
        /// </summary>
        private readonly IPasswordHasher _passwordHasher;
        private readonly IEmailService _emailService;
        /// <summary>
        /// Optional dependency with a default of null in the constructor. When it is absent, the
        /// list-with-stats methods skip attaching checkout URLs and return the repository results
        /// unchanged.
        /// </summary>
        private readonly ICcAvenuePaymentService? _paymentService;

        /// <summary>
        /// Stores the injected services. A caller can leave out the payment service, and every
        /// method that uses it first checks it for null.
        /// </summary>
        public CustomerService(
            ICustomerRepository customerRepository, 
            IErrorLogger errorLogger, 
            IFileService fileService,
            IProfileRepository profileRepository,
            IPasswordHasher passwordHasher,
            IEmailService emailService,
            ICcAvenuePaymentService? paymentService = null)
        {
            _customerRepository = customerRepository;
            _errorLogger = errorLogger;
            _fileService = fileService;
            _profileRepository = profileRepository;
            _passwordHasher = passwordHasher;
            _emailService = emailService;
            _paymentService = paymentService;
        }

        /// <summary>
        /// Creates a customer in the Pending state. It validates the role and checks that the email
        /// is unique, then saves any supplied documents and builds the User. It persists the User,
        /// adds a default shipping address when a full one is known, and tries to send a
        /// notification email. The optional sales executive id is stored on the User and also used
        /// to load that person for the email. Any exception before the email step, including a
        /// failed file save, ends in a generic failure message with no customer.
        /// </summary>
        public async Task<(bool Success, string Message, CustomerResponseDto? Customer)> CreateCustomerAsync(CreateCustomerDto dto, Guid? createdBySalesExecutiveId = null)
        {
            try
            {
                // Validate role
                if (!UserRoles.IsAllowedRole(dto.UserRole))
                {
                    // The role check comes first, so an invalid role is rejected before any file
                    // is written to disk or the database is touched.
                    return (false, $"Invalid role. Only {UserRoles.GetAllowedRolesString()} roles are allowed.", null);
                }

                // Check if email already exists
                if (!string.IsNullOrEmpty(dto.Email) && await _customerRepository.EmailExistsAsync(dto.Email))
                {
                    // The uniqueness check runs only when an email is given. A null or empty email
                    // skips it, so several customers can be created without one.
                    return (false, "Email already exists", null);
                }

                // Handle files - save to disk and get paths
                string? doctorCertPath = dto.DoctorRegistrationCertificate?.FileData != null 
                    ? await _fileService.SaveFileAsync(dto.DoctorRegistrationCertificate.FileData, dto.DoctorRegistrationCertificate.FileName ?? "doc_cert.pdf", dto.DoctorRegistrationCertificate.FileType ?? "application/pdf") 
                    : null;
                // Each document is saved only when its FileData is non-null, and the returned path
                // is kept for the User. A missing name or type falls back to a fixed default, here
                // "drug_license.pdf" and "application/pdf". An empty but non-null FileData string
                // still reaches SaveFileAsync, because this test is a plain null check rather than
                // a blank check.
                string? drugLicensePath = dto.DrugLicenseFile?.FileData != null 
                    ? await _fileService.SaveFileAsync(dto.DrugLicenseFile.FileData, dto.DrugLicenseFile.FileName ?? "drug_license.pdf", dto.DrugLicenseFile.FileType ?? "application/pdf") 
                    : null;
                // Same pattern for the GST certificate. Its default name is "gst_cert.pdf", and
                // the saved path later goes to GstCertificateFilePath.
                string? gstCertPath = dto.GstCertificateFile?.FileData != null 
                    ? await _fileService.SaveFileAsync(dto.GstCertificateFile.FileData, dto.GstCertificateFile.FileName ?? "gst_cert.pdf", dto.GstCertificateFile.FileType ?? "application/pdf") 
                    : null;
                // Same pattern for the signed agreement, with "agreement.pdf" as the default name.
                string? agreementPath = dto.SignedAgreementFile?.FileData != null 
                    ? await _fileService.SaveFileAsync(dto.SignedAgreementFile.FileData, dto.SignedAgreementFile.FileName ?? "agreement.pdf", dto.SignedAgreementFile.FileType ?? "application/pdf") 
                    : null;
                // Same pattern for the cancelled cheque, with "cheque.pdf" as the default name.
                string? chequePath = dto.CancelledChequeFile?.FileData != null 
                    ? await _fileService.SaveFileAsync(dto.CancelledChequeFile.FileData, dto.CancelledChequeFile.FileName ?? "cheque.pdf", dto.CancelledChequeFile.FileType ?? "application/pdf") 
                    : null;
                // Same pattern for the registration application, with "application.pdf" as the
                // default name.
                string? applicationPath = dto.RegistrationApplicationFile?.FileData != null 
                    ? await _fileService.SaveFileAsync(dto.RegistrationApplicationFile.FileData, dto.RegistrationApplicationFile.FileName ?? "application.pdf", dto.RegistrationApplicationFile.FileType ?? "application/pdf") 
                    : null;
                // Same pattern for the address proof, with "address_proof.pdf" as the default
                // name.
                string? addressProofPath = dto.AddressProofFile?.FileData != null 
                    ? await _fileService.SaveFileAsync(dto.AddressProofFile.FileData, dto.AddressProofFile.FileName ?? "address_proof.pdf", dto.AddressProofFile.FileType ?? "application/pdf") 
                    : null;
                // Same pattern for the doctor declaration, with "declaration.pdf" as the default
                // name.
                string? doctorDeclarationPath = dto.DoctorDeclarationFile?.FileData != null 
                    ? await _fileService.SaveFileAsync(dto.DoctorDeclarationFile.FileData, dto.DoctorDeclarationFile.FileName ?? "declaration.pdf", dto.DoctorDeclarationFile.FileType ?? "application/pdf") 
                    : null;
                // The create DTO names this property HospitalRegistrationCertificateFile, while
                // UpdateCustomerDto calls it HospitalRegistrationCertificate. The saved path goes
                // to HospitalRegistrationCertificatePath either way.
                string? hospitalCertPath = dto.HospitalRegistrationCertificateFile?.FileData != null 
                    ? await _fileService.SaveFileAsync(dto.HospitalRegistrationCertificateFile.FileData, dto.HospitalRegistrationCertificateFile.FileName ?? "hospital_cert.pdf", dto.HospitalRegistrationCertificateFile.FileType ?? "application/pdf") 
                    : null;
                // Shipping address auto-fill
                string? shippingStreet = dto.ShippingStreet;
                // The shipping parts start as whatever the DTO sent. They are kept in locals
                // because both the User and the optional ShippingAddress row below are built from
                // the same resolved values.
                string? shippingCity = dto.ShippingCity;
                string? shippingState = dto.ShippingState;
                string? shippingPincode = dto.ShippingPincode;

                // When the flag is set, billing values replace all four shipping parts, even ones
                // the client filled in. For example, billing city "Pune" with shipping city
                // "Nagpur" and the flag on stores "Pune" as the shipping city.
                if (dto.ShippingSameAsBilling)
                {
                    shippingStreet = dto.BillingStreet;
                    shippingCity = dto.BillingCity;
                    shippingState = dto.BillingState;
                    shippingPincode = dto.BillingPincode;
                }

                // Hash password if provided
                string? hashedPassword = null;
                // The DTO field named PasswordHash carries the text given to HashPassword. A null,
                // empty or whitespace-only value leaves the stored hash null instead of hashing a
                // blank.
                if (!string.IsNullOrWhiteSpace(dto.PasswordHash))
                {
                    hashedPassword = _passwordHasher.HashPassword(dto.PasswordHash);
                }

                // A new Guid is generated here rather than taken from the DTO. The new customer
                // starts inactive with ApprovalStatus Pending, and only ApproveCustomerAsync moves
                // it on. SapCode is forced to "" when CustomerType equals "Hospital" exactly,
                // using a case-sensitive == so "hospital" keeps the DTO value. ShippingStateCode
                // follows BillingStateCode under the same flag used for the address parts above.
                var user = new User
                {
                    UserId = Guid.NewGuid(),
                    UserRole = dto.UserRole,
                    CustomerType = dto.CustomerType,
                    CompanyName = dto.CompanyName,
                    CinNumber = dto.CinNumber,
                    FullName = dto.FullName,
                    Email = dto.Email,
                    MobileNumber = dto.MobileNumber,
                    PasswordHash = hashedPassword,
                    CreatedBySalesExecutiveId = createdBySalesExecutiveId,

                    
                    // Address
                    BillingStreet = dto.BillingStreet,
                    BillingCity = dto.BillingCity,
                    BillingState = dto.BillingState,
                    BillingPincode = dto.BillingPincode,
                    ShippingStreet = shippingStreet,
                    ShippingCity = shippingCity,
                    ShippingState = shippingState,
                    ShippingPincode = shippingPincode,

                    // KYC
                    DoctorRegistrationNumber = dto.DoctorRegistrationNumber,
                    DrugLicenseNumber = dto.DrugLicenseNumber,
                    GstNumber = dto.GstNumber,
                    PanNumber = dto.PanNumber,
                    AadhaarNumber = dto.AadhaarNumber,
                    CustomerCode = dto.CustomerCode,
                    
                    // File Paths
                    DoctorRegistrationCertificatePath = doctorCertPath,
                    DrugLicenseFilePath = drugLicensePath,
                    GstCertificateFilePath = gstCertPath,
                    SignedAgreementFilePath = agreementPath,
                    CancelledChequeFilePath = chequePath,
                    RegistrationApplicationFilePath = applicationPath,
                    AddressProofFilePath = addressProofPath,
                    DoctorDeclarationFilePath = doctorDeclarationPath,
                    HospitalRegistrationCertificatePath = hospitalCertPath,

                    
                    // Additional Fields
                    AssociateDoctorName = dto.AssociateDoctorName,
                    DeclarationUnderCompositionScheme = dto.DeclarationUnderCompositionScheme,
                    CfaCode = dto.CfaCode,
                    SapCode = (dto.CustomerType == "Hospital") ? "" : dto.SapCode,
                    BillingStateCode = dto.BillingStateCode,
                    ShippingStateCode = dto.ShippingSameAsBilling ? dto.BillingStateCode : dto.ShippingStateCode,

                    // Meta
                    IsActive = false, // Inactive until approved
                    CreatedAt = DateTime.UtcNow,
                    IsDeleted = false,
                    ApprovalStatus = (int)ApprovalStatusEnum.Pending,
                    LicenseValidDate = dto.LicenseValidDate
                    
                };

                // The user is added and saved before the shipping address is created, so the
                // address row refers to a user that is already stored.
                await _customerRepository.AddAsync(user);
                await _customerRepository.SaveChangesAsync();

                // Create initial shipping address if provided
                if (!string.IsNullOrWhiteSpace(shippingStreet) && !string.IsNullOrWhiteSpace(shippingCity) && 
                    !string.IsNullOrWhiteSpace(shippingState) && !string.IsNullOrWhiteSpace(shippingPincode))
                {
                    // Created only when all four resolved shipping parts are non-blank. For
                    // example, with ShippingSameAsBilling on and a blank BillingPincode, no
                    // address row is made. The row is marked default and active, takes its state
                    // code from the User already built, and reuses the customer's GST number.
                    var shippingAddress = new ShippingAddress
                    {
                        UserId = user.UserId,
                        Street = shippingStreet,
                        City = shippingCity,
                        State = shippingState,
                        StateCode = user.ShippingStateCode,
                        Pincode = shippingPincode,
                        GstNumber = dto.GstNumber,
                        IsDefault = true,
                        IsActive = true,
                        CreatedAt = DateTime.UtcNow
                    };
                    await _profileRepository.AddShippingAddressAsync(shippingAddress);
                }

                // Notify Admins & SalesExecutive
                try
                {
                    // The sales executive is looked up inside the email try block, so a failed
                    // lookup is also only logged and does not undo the customer that was already
                    // saved. When no id was given, or the lookup finds nothing, the email call
                    // receives null.
                    User? salesExecutive = null;
                    if (createdBySalesExecutiveId.HasValue)
                    {
                        salesExecutive = await _customerRepository.GetByIdAsync(createdBySalesExecutiveId.Value);
                    }

                    await _emailService.SendCustomerAddedEmailAsync(user, salesExecutive);
                }
                catch (Exception emailEx)
                {
                    await _errorLogger.LogErrorAsync(emailEx, "CreateCustomerAsync_SendEmail Email Send Fail", null, user.UserId);
                    // Intentionally swallowing or logging email error so it doesn't fail the whole creation
                }

                // The response is mapped from the in-memory User that was just saved, not from a
                // fresh database read.
                var response = MapToResponseDto(user);
                return (true, "Customer created successfully", response);
            }
            catch (Exception ex)
            {
                // This catch covers validation lookups, file saves and the database save. A
                // customer saved before a later exception stays saved, even though the caller
                // receives a failure result.
                await _errorLogger.LogErrorAsync(ex, "CreateCustomerAsync");
                return (false, "An error occurred while creating the customer", null);
            }
        }

        /// <summary>
        /// Applies a partial update to an existing customer. Each field changes only when the DTO
        /// supplies it, and each document can be left alone, deleted or replaced. The User and its
        /// new file paths are saved once at the end, and only then are replaced files removed from
        /// disk. The customer is loaded first, so an unknown id returns before any role or email
        /// checks run.
        /// </summary>
        public async Task<(bool Success, string Message, CustomerResponseDto? Customer)> UpdateCustomerAsync(UpdateCustomerDto dto)
        {
            try
            {
                // A null result means no update is attempted, and no file is saved or deleted.
                var existingUser = await _customerRepository.GetByIdAsync(dto.UserId);
                if (existingUser == null)
                {
                    return (false, "Customer not found or not allowed role", null);
                }

                // Files that a new one replaces are deleted once the record no longer refers to them
                var replacedFiles = new List<string>();

                // Validate role if provided
                if (!string.IsNullOrEmpty(dto.UserRole) && !UserRoles.IsAllowedRole(dto.UserRole))
                {
                    return (false, $"Invalid role. Only {UserRoles.GetAllowedRolesString()} roles are allowed.", null);
                }

                // Check if email already exists (excluding current user)
                if (!string.IsNullOrEmpty(dto.Email) && dto.Email != existingUser.Email)
                {
                    if (await _customerRepository.EmailExistsAsync(dto.Email, dto.UserId))
                    {
                        return (false, "Email already exists", null);
                    }
                }

                // Update basic info
                if (!string.IsNullOrEmpty(dto.UserRole))
                    existingUser.UserRole = dto.UserRole;
                // Fields checked with != null can be cleared by sending an empty string, because
                // "" is not null and is written as is. Sending null keeps the stored value.
                if (dto.CustomerType != null)
                    existingUser.CustomerType = dto.CustomerType;
                if (dto.CompanyName != null)
                    existingUser.CompanyName = dto.CompanyName;
                if (dto.CinNumber != null)
                    existingUser.CinNumber = dto.CinNumber;

                // FullName, Email, MobileNumber and UserRole use IsNullOrEmpty instead. For these
                // four, an empty string is ignored rather than clearing the field, so they cannot
                // be blanked through this method.
                if (!string.IsNullOrEmpty(dto.FullName))
                    existingUser.FullName = dto.FullName;
                if (!string.IsNullOrEmpty(dto.Email))
                    existingUser.Email = dto.Email;
                if (!string.IsNullOrEmpty(dto.MobileNumber))
                    existingUser.MobileNumber = dto.MobileNumber;

                // Update Password if provided (hash it)
                if (dto.PasswordHash != null && !string.IsNullOrWhiteSpace(dto.PasswordHash))
                {
                    existingUser.PasswordHash = _passwordHasher.HashPassword(dto.PasswordHash);
                }

                // Update billing address
                if (dto.BillingStreet != null)
                    existingUser.BillingStreet = dto.BillingStreet;
                if (dto.BillingCity != null)
                    existingUser.BillingCity = dto.BillingCity;
                if (dto.BillingState != null)
                    existingUser.BillingState = dto.BillingState;
                if (dto.BillingPincode != null)
                    existingUser.BillingPincode = dto.BillingPincode;

                // Handle shipping address
                if (dto.ShippingSameAsBilling.HasValue && dto.ShippingSameAsBilling.Value)
                {
                    // These copies read from existingUser after the billing fields above have
                    // already been updated. A new billing value sent in the same request therefore
                    // flows into shipping. For example, BillingCity "Pune" with the flag true sets
                    // ShippingCity to "Pune", even if the stored billing city was different.
                    existingUser.ShippingStreet = existingUser.BillingStreet;
                    existingUser.ShippingCity = existingUser.BillingCity;
                    existingUser.ShippingState = existingUser.BillingState;
                    existingUser.ShippingPincode = existingUser.BillingPincode;
                }
                else
                {
                    // Without the flag, or with it false, each shipping part is updated on its
                    // own. Null keeps the stored value, and an empty string clears it.
                    if (dto.ShippingStreet != null)
                        existingUser.ShippingStreet = dto.ShippingStreet;
                    if (dto.ShippingCity != null)
                        existingUser.ShippingCity = dto.ShippingCity;
                    if (dto.ShippingState != null)
                        existingUser.ShippingState = dto.ShippingState;
                    if (dto.ShippingPincode != null)
                        existingUser.ShippingPincode = dto.ShippingPincode;
                }

                // Update KYC fields
                if (dto.DoctorRegistrationNumber != null)
                    existingUser.DoctorRegistrationNumber = dto.DoctorRegistrationNumber;
                if (dto.DrugLicenseNumber != null)
                    existingUser.DrugLicenseNumber = dto.DrugLicenseNumber;
                if (dto.GstNumber != null)
                    existingUser.GstNumber = dto.GstNumber;
                if (dto.PanNumber != null)
                    existingUser.PanNumber = dto.PanNumber;
                if (dto.AadhaarNumber != null)
                    existingUser.AadhaarNumber = dto.AadhaarNumber;

                // Update Files — supports full replace, partial update, or delete
                if (dto.DoctorRegistrationCertificate != null)
                {
                    // Each document has three cases. A null DTO object leaves the file and its
                    // path alone. A present object with blank FileData deletes the stored file
                    // right away and clears the path. Any other FileData saves a new file and
                    // queues the old path in replacedFiles, so the old file is deleted only after
                    // the new path is committed.
                    if (string.IsNullOrWhiteSpace(dto.DoctorRegistrationCertificate.FileData))
                    {
                        // Delete file if client sends empty base64 field
                        if (!string.IsNullOrEmpty(existingUser.DoctorRegistrationCertificatePath))
                            await _fileService.DeleteFileAsync(existingUser.DoctorRegistrationCertificatePath);
                        existingUser.DoctorRegistrationCertificatePath = null;
                    }
                    else
                    {
                        // Replace existing file
                        if (!string.IsNullOrEmpty(existingUser.DoctorRegistrationCertificatePath))
                            replacedFiles.Add(existingUser.DoctorRegistrationCertificatePath);
                        
                        // The new path is assigned before the commit. If SaveChangesAsync later
                        // throws, the stored record keeps the old path, and the replacedFiles loop
                        // never runs, so that old file is not removed.
                        existingUser.DoctorRegistrationCertificatePath = await _fileService.SaveFileAsync(
                            dto.DoctorRegistrationCertificate.FileData, 
                            dto.DoctorRegistrationCertificate.FileName ?? "doc_cert.pdf", 
                            dto.DoctorRegistrationCertificate.FileType ?? "application/pdf");
                    }
                }
                
                // Same three cases for the drug license, with "drug_license.pdf" as the default
                // name.
                if (dto.DrugLicenseFile != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.DrugLicenseFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.DrugLicenseFilePath))
                            await _fileService.DeleteFileAsync(existingUser.DrugLicenseFilePath);
                        existingUser.DrugLicenseFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.DrugLicenseFilePath))
                            replacedFiles.Add(existingUser.DrugLicenseFilePath);

                        existingUser.DrugLicenseFilePath = await _fileService.SaveFileAsync(
                            dto.DrugLicenseFile.FileData, 
                            dto.DrugLicenseFile.FileName ?? "drug_license.pdf", 
                            dto.DrugLicenseFile.FileType ?? "application/pdf");
                    }
                }

                // Same three cases for the GST certificate, with "gst_cert.pdf" as the default
                // name.
                if (dto.GstCertificateFile != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.GstCertificateFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.GstCertificateFilePath))
                            await _fileService.DeleteFileAsync(existingUser.GstCertificateFilePath);
                        existingUser.GstCertificateFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.GstCertificateFilePath))
                            replacedFiles.Add(existingUser.GstCertificateFilePath);

                        existingUser.GstCertificateFilePath = await _fileService.SaveFileAsync(
                            dto.GstCertificateFile.FileData, 
                            dto.GstCertificateFile.FileName ?? "gst_cert.pdf", 
                            dto.GstCertificateFile.FileType ?? "application/pdf");
                    }
                }

                // Same three cases for the signed agreement, with "agreement.pdf" as the default
                // name.
                if (dto.SignedAgreementFile != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.SignedAgreementFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.SignedAgreementFilePath))
                            await _fileService.DeleteFileAsync(existingUser.SignedAgreementFilePath);
                        existingUser.SignedAgreementFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.SignedAgreementFilePath))
                            replacedFiles.Add(existingUser.SignedAgreementFilePath);

                        existingUser.SignedAgreementFilePath = await _fileService.SaveFileAsync(
                            dto.SignedAgreementFile.FileData, 
                            dto.SignedAgreementFile.FileName ?? "agreement.pdf", 
                            dto.SignedAgreementFile.FileType ?? "application/pdf");
                    }
                }

                // Same three cases for the cancelled cheque, with "cheque.pdf" as the default
                // name.
                if (dto.CancelledChequeFile != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.CancelledChequeFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.CancelledChequeFilePath))
                            await _fileService.DeleteFileAsync(existingUser.CancelledChequeFilePath);
                        existingUser.CancelledChequeFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.CancelledChequeFilePath))
                            replacedFiles.Add(existingUser.CancelledChequeFilePath);

                        existingUser.CancelledChequeFilePath = await _fileService.SaveFileAsync(
                            dto.CancelledChequeFile.FileData, 
                            dto.CancelledChequeFile.FileName ?? "cheque.pdf", 
                            dto.CancelledChequeFile.FileType ?? "application/pdf");
                    }
                }

                // Updated Additional Files
                if (dto.RegistrationApplicationFile != null)
                {
                    // Same three cases for the registration application. Blank means null, empty
                    // or whitespace, so FileData of "   " counts as a delete request.
                    if (string.IsNullOrWhiteSpace(dto.RegistrationApplicationFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.RegistrationApplicationFilePath))
                            await _fileService.DeleteFileAsync(existingUser.RegistrationApplicationFilePath);
                        existingUser.RegistrationApplicationFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.RegistrationApplicationFilePath))
                            replacedFiles.Add(existingUser.RegistrationApplicationFilePath);
                        
                        existingUser.RegistrationApplicationFilePath = await _fileService.SaveFileAsync(
                            dto.RegistrationApplicationFile.FileData, 
                            dto.RegistrationApplicationFile.FileName ?? "application.pdf", 
                            dto.RegistrationApplicationFile.FileType ?? "application/pdf");
                    }
                }

                // Same three cases for the address proof, with "address_proof.pdf" as the default
                // name.
                if (dto.AddressProofFile != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.AddressProofFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.AddressProofFilePath))
                            await _fileService.DeleteFileAsync(existingUser.AddressProofFilePath);
                        existingUser.AddressProofFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.AddressProofFilePath))
                            replacedFiles.Add(existingUser.AddressProofFilePath);

                        existingUser.AddressProofFilePath = await _fileService.SaveFileAsync(
                            dto.AddressProofFile.FileData, 
                            dto.AddressProofFile.FileName ?? "address_proof.pdf", 
                            dto.AddressProofFile.FileType ?? "application/pdf");
                    }
                }

                // Same three cases for the doctor declaration, with "declaration.pdf" as the
                // default name.
                if (dto.DoctorDeclarationFile != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.DoctorDeclarationFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.DoctorDeclarationFilePath))
                            await _fileService.DeleteFileAsync(existingUser.DoctorDeclarationFilePath);
                        existingUser.DoctorDeclarationFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.DoctorDeclarationFilePath))
                            replacedFiles.Add(existingUser.DoctorDeclarationFilePath);

                        existingUser.DoctorDeclarationFilePath = await _fileService.SaveFileAsync(
                            dto.DoctorDeclarationFile.FileData, 
                            dto.DoctorDeclarationFile.FileName ?? "declaration.pdf", 
                            dto.DoctorDeclarationFile.FileType ?? "application/pdf");
                    }
                }

                // On UpdateCustomerDto this document is named HospitalRegistrationCertificate,
                // without the File suffix, but it writes the same
                // HospitalRegistrationCertificatePath column as the other methods.
                if (dto.HospitalRegistrationCertificate != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.HospitalRegistrationCertificate.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.HospitalRegistrationCertificatePath))
                            await _fileService.DeleteFileAsync(existingUser.HospitalRegistrationCertificatePath);
                        existingUser.HospitalRegistrationCertificatePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.HospitalRegistrationCertificatePath))
                            replacedFiles.Add(existingUser.HospitalRegistrationCertificatePath);

                        existingUser.HospitalRegistrationCertificatePath = await _fileService.SaveFileAsync(
                            dto.HospitalRegistrationCertificate.FileData, 
                            dto.HospitalRegistrationCertificate.FileName ?? "hospital_cert.pdf", 
                            dto.HospitalRegistrationCertificate.FileType ?? "application/pdf");
                    }
                }

                // The hospital registration number and the composition-scheme flag can be set
                // here, although CreateCustomerAsync does not set them.
                if (dto.HospitalRegistrationNumber != null)
                    existingUser.HospitalRegistrationNumber = dto.HospitalRegistrationNumber;

                if (dto.HasCompositionScheme.HasValue)
                    existingUser.HasCompositionScheme = dto.HasCompositionScheme.Value;

                // Nullable values are applied only when present. LicenseValidDate can be changed
                // through this method but never cleared back to null.
                if (dto.LicenseValidDate.HasValue)
                    existingUser.LicenseValidDate = dto.LicenseValidDate.Value;

                // Update additional fields
                if (dto.AssociateDoctorName != null)
                    existingUser.AssociateDoctorName = dto.AssociateDoctorName;
                if (dto.DeclarationUnderCompositionScheme != null)
                    existingUser.DeclarationUnderCompositionScheme = dto.DeclarationUnderCompositionScheme;
                if (dto.CfaCode != null)
                    existingUser.CfaCode = dto.CfaCode;
                if (dto.SapCode != null)
                    existingUser.SapCode = dto.SapCode;
                if (dto.BillingStateCode != null)
                    existingUser.BillingStateCode = dto.BillingStateCode;
                if (dto.ShippingStateCode != null)
                    existingUser.ShippingStateCode = dto.ShippingStateCode;
                
                // This runs after ShippingStateCode has been taken from the DTO, so the flag wins.
                // For example, ShippingStateCode "07" with BillingStateCode "27" and the flag on
                // stores "27".
                if (dto.ShippingSameAsBilling.HasValue && dto.ShippingSameAsBilling.Value)
                    existingUser.ShippingStateCode = existingUser.BillingStateCode;

                // ApprovalStatus and ApprovalActionBy will be handled by separate approval endpoints
                
                if (dto.IsActive.HasValue)
                    existingUser.IsActive = dto.IsActive.Value;

                // IsActive can be toggled through this general update, apart from the approval
                // methods. UpdatedAt is stamped on every update that reaches this point.
                existingUser.UpdatedAt = DateTime.UtcNow;

                // Order matters here. The User is saved first, and only then are the files it no
                // longer refers to deleted. Deleting before the save could leave a stored path
                // pointing at a missing file if the save failed.
                await _customerRepository.UpdateAsync(existingUser);
                await _customerRepository.SaveChangesAsync();
                foreach (var replacedFile in replacedFiles)
                    await _fileService.DeleteFileAsync(replacedFile);

                // The response is mapped from the updated in-memory entity.
                var response = MapToResponseDto(existingUser);
                return (true, "Customer updated successfully", response);
            }
            catch (Exception ex)
            {
                // Returns only a generic message. Files already saved or deleted in this call
                // before the exception are not rolled back.
                await _errorLogger.LogErrorAsync(ex, "UpdateCustomerAsync");
                return (false, "An error occurred while updating the customer", null);
            }
        }

        /// <summary>
        /// Applies only the document part of an update, from base64 payloads, and changes no other
        /// customer fields apart from UpdatedAt. It follows the same three cases and the same
        /// save-then-delete order as UpdateCustomerAsync.
        /// </summary>
        public async Task<(bool Success, string Message, CustomerResponseDto? Customer)> UpdateCustomerDocumentsAsync(UpdateCustomerDocumentsDto dto)
        {
            try
            {
                // An unknown id returns before any file work is done.
                var existingUser = await _customerRepository.GetByIdAsync(dto.UserId);
                if (existingUser == null)
                    return (false, "Customer not found", null);

                // Files that a new one replaces are deleted once the record no longer refers to them
                var replacedFiles = new List<string>();

                // Update Files — supports full replace, partial update, or delete
                if (dto.DoctorRegistrationCertificate != null)
                {
                    // Blank FileData deletes the current file and clears the path straight away,
                    // while non-blank FileData saves a new file and defers deleting the old one.
                    if (string.IsNullOrWhiteSpace(dto.DoctorRegistrationCertificate.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.DoctorRegistrationCertificatePath))
                            await _fileService.DeleteFileAsync(existingUser.DoctorRegistrationCertificatePath);
                        existingUser.DoctorRegistrationCertificatePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.DoctorRegistrationCertificatePath))
                            replacedFiles.Add(existingUser.DoctorRegistrationCertificatePath);
                        existingUser.DoctorRegistrationCertificatePath = await _fileService.SaveFileAsync(
                            dto.DoctorRegistrationCertificate.FileData, 
                            dto.DoctorRegistrationCertificate.FileName ?? "doc_cert.pdf", 
                            dto.DoctorRegistrationCertificate.FileType ?? "application/pdf");
                    }
                }
                
                // Drug license, with "drug_license.pdf" as the default name when none is given.
                if (dto.DrugLicenseFile != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.DrugLicenseFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.DrugLicenseFilePath))
                            await _fileService.DeleteFileAsync(existingUser.DrugLicenseFilePath);
                        existingUser.DrugLicenseFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.DrugLicenseFilePath))
                            replacedFiles.Add(existingUser.DrugLicenseFilePath);

                        existingUser.DrugLicenseFilePath = await _fileService.SaveFileAsync(
                            dto.DrugLicenseFile.FileData, 
                            dto.DrugLicenseFile.FileName ?? "drug_license.pdf", 
                            dto.DrugLicenseFile.FileType ?? "application/pdf");
                    }
                }

                // GST certificate, with "gst_cert.pdf" as the default name when none is given.
                if (dto.GstCertificateFile != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.GstCertificateFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.GstCertificateFilePath))
                            await _fileService.DeleteFileAsync(existingUser.GstCertificateFilePath);
                        existingUser.GstCertificateFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.GstCertificateFilePath))
                            replacedFiles.Add(existingUser.GstCertificateFilePath);

                        existingUser.GstCertificateFilePath = await _fileService.SaveFileAsync(
                            dto.GstCertificateFile.FileData, 
                            dto.GstCertificateFile.FileName ?? "gst_cert.pdf", 
                            dto.GstCertificateFile.FileType ?? "application/pdf");
                    }
                }

                // Signed agreement, with "agreement.pdf" as the default name when none is given.
                if (dto.SignedAgreementFile != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.SignedAgreementFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.SignedAgreementFilePath))
                            await _fileService.DeleteFileAsync(existingUser.SignedAgreementFilePath);
                        existingUser.SignedAgreementFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.SignedAgreementFilePath))
                            replacedFiles.Add(existingUser.SignedAgreementFilePath);

                        existingUser.SignedAgreementFilePath = await _fileService.SaveFileAsync(
                            dto.SignedAgreementFile.FileData, 
                            dto.SignedAgreementFile.FileName ?? "agreement.pdf", 
                            dto.SignedAgreementFile.FileType ?? "application/pdf");
                    }
                }

                // Cancelled cheque, with "cheque.pdf" as the default name when none is given.
                if (dto.CancelledChequeFile != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.CancelledChequeFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.CancelledChequeFilePath))
                            await _fileService.DeleteFileAsync(existingUser.CancelledChequeFilePath);
                        existingUser.CancelledChequeFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.CancelledChequeFilePath))
                            replacedFiles.Add(existingUser.CancelledChequeFilePath);

                        existingUser.CancelledChequeFilePath = await _fileService.SaveFileAsync(
                            dto.CancelledChequeFile.FileData, 
                            dto.CancelledChequeFile.FileName ?? "cheque.pdf", 
                            dto.CancelledChequeFile.FileType ?? "application/pdf");
                    }
                }

                // Updated Additional Files
                if (dto.RegistrationApplicationFile != null)
                {
                    // Registration application, with "application.pdf" as the default name when
                    // none is given.
                    if (string.IsNullOrWhiteSpace(dto.RegistrationApplicationFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.RegistrationApplicationFilePath))
                            await _fileService.DeleteFileAsync(existingUser.RegistrationApplicationFilePath);
                        existingUser.RegistrationApplicationFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.RegistrationApplicationFilePath))
                            replacedFiles.Add(existingUser.RegistrationApplicationFilePath);
                        
                        existingUser.RegistrationApplicationFilePath = await _fileService.SaveFileAsync(
                            dto.RegistrationApplicationFile.FileData, 
                            dto.RegistrationApplicationFile.FileName ?? "application.pdf", 
                            dto.RegistrationApplicationFile.FileType ?? "application/pdf");
                    }
                }

                // Address proof, with "address_proof.pdf" as the default name when none is given.
                if (dto.AddressProofFile != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.AddressProofFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.AddressProofFilePath))
                            await _fileService.DeleteFileAsync(existingUser.AddressProofFilePath);
                        existingUser.AddressProofFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.AddressProofFilePath))
                            replacedFiles.Add(existingUser.AddressProofFilePath);

                        existingUser.AddressProofFilePath = await _fileService.SaveFileAsync(
                            dto.AddressProofFile.FileData, 
                            dto.AddressProofFile.FileName ?? "address_proof.pdf", 
                            dto.AddressProofFile.FileType ?? "application/pdf");
                    }
                }

                // Doctor declaration, with "declaration.pdf" as the default name when none is
                // given.
                if (dto.DoctorDeclarationFile != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.DoctorDeclarationFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.DoctorDeclarationFilePath))
                            await _fileService.DeleteFileAsync(existingUser.DoctorDeclarationFilePath);
                        existingUser.DoctorDeclarationFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.DoctorDeclarationFilePath))
                            replacedFiles.Add(existingUser.DoctorDeclarationFilePath);

                        existingUser.DoctorDeclarationFilePath = await _fileService.SaveFileAsync(
                            dto.DoctorDeclarationFile.FileData, 
                            dto.DoctorDeclarationFile.FileName ?? "declaration.pdf", 
                            dto.DoctorDeclarationFile.FileType ?? "application/pdf");
                    }
                }

                // This DTO uses the name HospitalRegistrationCertificateFile, matching the create
                // DTO rather than UpdateCustomerDto.
                if (dto.HospitalRegistrationCertificateFile != null)
                {
                    if (string.IsNullOrWhiteSpace(dto.HospitalRegistrationCertificateFile.FileData))
                    {
                        if (!string.IsNullOrEmpty(existingUser.HospitalRegistrationCertificatePath))
                            await _fileService.DeleteFileAsync(existingUser.HospitalRegistrationCertificatePath);
                        existingUser.HospitalRegistrationCertificatePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.HospitalRegistrationCertificatePath))
                            replacedFiles.Add(existingUser.HospitalRegistrationCertificatePath);

                        existingUser.HospitalRegistrationCertificatePath = await _fileService.SaveFileAsync(
                            dto.HospitalRegistrationCertificateFile.FileData, 
                            dto.HospitalRegistrationCertificateFile.FileName ?? "hospital_cert.pdf", 
                            dto.HospitalRegistrationCertificateFile.FileType ?? "application/pdf");
                    }
                }

                // UpdatedAt changes even when every document property was null and nothing else
                // changed.
                existingUser.UpdatedAt = DateTime.UtcNow;

                // The commit comes before the deletion of replaced files, for the same reason as
                // in UpdateCustomerAsync.
                await _customerRepository.UpdateAsync(existingUser);
                await _customerRepository.SaveChangesAsync();
                foreach (var replacedFile in replacedFiles)
                    await _fileService.DeleteFileAsync(replacedFile);

                var response = MapToResponseDto(existingUser);
                return (true, "Customer documents updated successfully", response);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "UpdateCustomerDocumentsAsync");
                return (false, "An error occurred while updating the customer documents", null);
            }
        }

        /// <summary>
        /// Multipart form version of the document update. Each document arrives as an uploaded file
        /// object, which is saved through the SaveFileAsync overload that takes it directly, so no
        /// fallback names or types are applied here. A sent part of length zero is the delete
        /// signal, the counterpart of blank base64 text in the JSON version.
        /// </summary>
        public async Task<(bool Success, string Message, CustomerResponseDto? Customer)> UpdateCustomerDocumentsFormAsync(UpdateCustomerDocumentsFormDto dto)
        {
            try
            {
                var existingUser = await _customerRepository.GetByIdAsync(dto.UserId);
                if (existingUser == null)
                    return (false, "Customer not found", null);

                // Files that a new one replaces are deleted once the record no longer refers to them
                var replacedFiles = new List<string>();

                // Update Files — multipart IFormFile version
                if (dto.DoctorRegistrationCertificate != null)
                {
                    // A zero-length upload deletes the stored file and clears the path. A
                    // non-empty upload replaces the file, and the old path is deleted only after
                    // the commit.
                    if (dto.DoctorRegistrationCertificate.Length == 0)
                    {
                        if (!string.IsNullOrEmpty(existingUser.DoctorRegistrationCertificatePath))
                            await _fileService.DeleteFileAsync(existingUser.DoctorRegistrationCertificatePath);
                        existingUser.DoctorRegistrationCertificatePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.DoctorRegistrationCertificatePath))
                            replacedFiles.Add(existingUser.DoctorRegistrationCertificatePath);
                        existingUser.DoctorRegistrationCertificatePath = await _fileService.SaveFileAsync(dto.DoctorRegistrationCertificate);
                    }
                }
                
                // Drug license, handled with the same zero-length delete and deferred replace.
                if (dto.DrugLicenseFile != null)
                {
                    if (dto.DrugLicenseFile.Length == 0)
                    {
                        if (!string.IsNullOrEmpty(existingUser.DrugLicenseFilePath))
                            await _fileService.DeleteFileAsync(existingUser.DrugLicenseFilePath);
                        existingUser.DrugLicenseFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.DrugLicenseFilePath))
                            replacedFiles.Add(existingUser.DrugLicenseFilePath);
                        existingUser.DrugLicenseFilePath = await _fileService.SaveFileAsync(dto.DrugLicenseFile);
                    }
                }

                // GST certificate, handled with the same zero-length delete and deferred replace.
                if (dto.GstCertificateFile != null)
                {
                    if (dto.GstCertificateFile.Length == 0)
                    {
                        if (!string.IsNullOrEmpty(existingUser.GstCertificateFilePath))
                            await _fileService.DeleteFileAsync(existingUser.GstCertificateFilePath);
                        existingUser.GstCertificateFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.GstCertificateFilePath))
                            replacedFiles.Add(existingUser.GstCertificateFilePath);
                        existingUser.GstCertificateFilePath = await _fileService.SaveFileAsync(dto.GstCertificateFile);
                    }
                }

                // Signed agreement, handled with the same zero-length delete and deferred replace.
                if (dto.SignedAgreementFile != null)
                {
                    if (dto.SignedAgreementFile.Length == 0)
                    {
                        if (!string.IsNullOrEmpty(existingUser.SignedAgreementFilePath))
                            await _fileService.DeleteFileAsync(existingUser.SignedAgreementFilePath);
                        existingUser.SignedAgreementFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.SignedAgreementFilePath))
                            replacedFiles.Add(existingUser.SignedAgreementFilePath);
                        existingUser.SignedAgreementFilePath = await _fileService.SaveFileAsync(dto.SignedAgreementFile);
                    }
                }

                // Cancelled cheque, handled with the same zero-length delete and deferred replace.
                if (dto.CancelledChequeFile != null)
                {
                    if (dto.CancelledChequeFile.Length == 0)
                    {
                        if (!string.IsNullOrEmpty(existingUser.CancelledChequeFilePath))
                            await _fileService.DeleteFileAsync(existingUser.CancelledChequeFilePath);
                        existingUser.CancelledChequeFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.CancelledChequeFilePath))
                            replacedFiles.Add(existingUser.CancelledChequeFilePath);
                        existingUser.CancelledChequeFilePath = await _fileService.SaveFileAsync(dto.CancelledChequeFile);
                    }
                }

                // Updated Additional Files
                if (dto.RegistrationApplicationFile != null)
                {
                    // Registration application, handled with the same zero-length delete and
                    // deferred replace.
                    if (dto.RegistrationApplicationFile.Length == 0)
                    {
                        if (!string.IsNullOrEmpty(existingUser.RegistrationApplicationFilePath))
                            await _fileService.DeleteFileAsync(existingUser.RegistrationApplicationFilePath);
                        existingUser.RegistrationApplicationFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.RegistrationApplicationFilePath))
                            replacedFiles.Add(existingUser.RegistrationApplicationFilePath);
                        existingUser.RegistrationApplicationFilePath = await _fileService.SaveFileAsync(dto.RegistrationApplicationFile);
                    }
                }

                // Address proof, handled with the same zero-length delete and deferred replace.
                if (dto.AddressProofFile != null)
                {
                    if (dto.AddressProofFile.Length == 0)
                    {
                        if (!string.IsNullOrEmpty(existingUser.AddressProofFilePath))
                            await _fileService.DeleteFileAsync(existingUser.AddressProofFilePath);
                        existingUser.AddressProofFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.AddressProofFilePath))
                            replacedFiles.Add(existingUser.AddressProofFilePath);
                        existingUser.AddressProofFilePath = await _fileService.SaveFileAsync(dto.AddressProofFile);
                    }
                }

                // Doctor declaration, handled with the same zero-length delete and deferred
                // replace.
                if (dto.DoctorDeclarationFile != null)
                {
                    if (dto.DoctorDeclarationFile.Length == 0)
                    {
                        if (!string.IsNullOrEmpty(existingUser.DoctorDeclarationFilePath))
                            await _fileService.DeleteFileAsync(existingUser.DoctorDeclarationFilePath);
                        existingUser.DoctorDeclarationFilePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.DoctorDeclarationFilePath))
                            replacedFiles.Add(existingUser.DoctorDeclarationFilePath);
                        existingUser.DoctorDeclarationFilePath = await _fileService.SaveFileAsync(dto.DoctorDeclarationFile);
                    }
                }

                // Hospital registration certificate, handled with the same zero-length delete and
                // deferred replace.
                if (dto.HospitalRegistrationCertificateFile != null)
                {
                    if (dto.HospitalRegistrationCertificateFile.Length == 0)
                    {
                        if (!string.IsNullOrEmpty(existingUser.HospitalRegistrationCertificatePath))
                            await _fileService.DeleteFileAsync(existingUser.HospitalRegistrationCertificatePath);
                        existingUser.HospitalRegistrationCertificatePath = null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(existingUser.HospitalRegistrationCertificatePath))
                            replacedFiles.Add(existingUser.HospitalRegistrationCertificatePath);
                        existingUser.HospitalRegistrationCertificatePath = await _fileService.SaveFileAsync(dto.HospitalRegistrationCertificateFile);
                    }
                }

                existingUser.UpdatedAt = DateTime.UtcNow;

                // The save comes first, then the queued old files are deleted, so a failed save
                // leaves the previously stored files in place.
                await _customerRepository.UpdateAsync(existingUser);
                await _customerRepository.SaveChangesAsync();
                foreach (var replacedFile in replacedFiles)
                    await _fileService.DeleteFileAsync(replacedFile);

                var response = MapToResponseDto(existingUser);
                // The success message names the form-data path, which lets callers tell this
                // result apart from the base64 document update.
                return (true, "Customer documents updated successfully via Form-Data", response);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "UpdateCustomerDocumentsFormAsync");
                return (false, "An error occurred while updating the customer documents", null);
            }
        }

        /// <summary>
        /// Looks the customer up first so that an unknown id gives a clear failure. It then asks
        /// the repository to soft-delete the customer and commits. Stored document files are not
        /// touched here.
        /// </summary>
        public async Task<(bool Success, string Message)> DeleteCustomerAsync(Guid userId)
        {
            try
            {
                var user = await _customerRepository.GetByIdAsync(userId);
                if (user == null)
                {
                    return (false, "Customer not found or not allowed role");
                }

                // SoftDeleteAsync takes the id rather than the loaded entity. The lookup above
                // only decides between the not-found result and going ahead.
                await _customerRepository.SoftDeleteAsync(userId);
                await _customerRepository.SaveChangesAsync();

                return (true, "Customer deleted successfully");
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "DeleteCustomerAsync");
                return (false, "An error occurred while deleting the customer");
            }
        }

        /// <summary>
        /// Returns one customer mapped to the response DTO, or a failure tuple with a null payload
        /// when the repository finds nothing.
        /// </summary>
        public async Task<(bool Success, string Message, CustomerResponseDto? Customer)> GetCustomerByIdAsync(Guid userId)
        {
            try
            {
                var user = await _customerRepository.GetByIdAsync(userId);
                if (user == null)
                {
                    return (false, "Customer not found or not allowed role", null);
                }

                var response = MapToResponseDto(user);
                return (true, "Customer retrieved successfully", response);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetCustomerByIdAsync");
                return (false, "An error occurred while retrieving the customer", null);
            }
        }

        /// <summary>
        /// Select is lazy. MapToResponseDto, including its GetFileUrl calls, runs only when the
        /// caller enumerates the result, after this method and its try block have returned.
        /// </summary>
        public async Task<(bool Success, string Message, IEnumerable<CustomerResponseDto>? Customers)> GetAllCustomersAsync()
        {
            try
            {
                var customers = await _customerRepository.GetAllAsync();
                var response = customers.Select(MapToResponseDto);
                return (true, "Customers retrieved successfully", response);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetAllCustomersAsync");
                return (false, "An error occurred while retrieving customers", null);
            }
        }

        /// <summary>
        /// Which customers count as active is decided by the repository. Mapping is deferred in the
        /// same way as in GetAllCustomersAsync.
        /// </summary>
        public async Task<(bool Success, string Message, IEnumerable<CustomerResponseDto>? Customers)> GetActiveCustomersAsync()
        {
            try
            {
                var customers = await _customerRepository.GetActiveCustomersAsync();
                var response = customers.Select(MapToResponseDto);
                return (true, "Active customers retrieved successfully", response);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetActiveCustomersAsync");
                return (false, "An error occurred while retrieving active customers", null);
            }
        }

        /// <summary>
        /// The role is checked against the allowed list before any query, so an unknown role costs
        /// no database call.
        /// </summary>
        public async Task<(bool Success, string Message, IEnumerable<CustomerResponseDto>? Customers)> GetCustomersByRoleAsync(string userRole)
        {
            try
            {
                if (!UserRoles.IsAllowedRole(userRole))
                {
                    return (false, $"Invalid role. Only {UserRoles.GetAllowedRolesString()} roles are allowed.", null);
                }

                var customers = await _customerRepository.GetCustomersByRoleAsync(userRole);
                var response = customers.Select(MapToResponseDto);
                return (true, "Customers retrieved successfully", response);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetCustomersByRoleAsync");
                return (false, "An error occurred while retrieving customers by role", null);
            }
        }

        /// <summary>
        /// Unlike the role query, the customer type is passed to the repository without validation.
        /// </summary>
        public async Task<(bool Success, string Message, IEnumerable<CustomerResponseDto>? Customers)> GetCustomersByTypeAsync(string customerType)
        {
            try
            {
                var customers = await _customerRepository.GetCustomersByTypeAsync(customerType);
                var response = customers.Select(MapToResponseDto);
                return (true, "Customers retrieved successfully", response);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetCustomersByTypeAsync");
                return (false, "An error occurred while retrieving customers by type", null);
            }
        }

        /// <summary>
        /// Builds the response shape from a User. Stored file paths become URLs through the file
        /// service, and the sales executive's name comes from the CreatedBySalesExecutive
        /// navigation when it is loaded, otherwise null. ApprovalStatusText shows "Rejected" for
        /// any value other than Pending or Approved, so an unexpected status such as 7 also reads
        /// "Rejected". ShippingAddresses keeps only active rows, default first and then newest
        /// first. A null collection stays null rather than becoming an empty list. For example, an
        /// inactive default address, an active older one and an active newer one produce the newer
        /// address first.
        /// </summary>
        private CustomerResponseDto MapToResponseDto(User user)
        {
            return new CustomerResponseDto
            {
                UserId = user.UserId,
                UserRole = user.UserRole,
                CustomerType = user.CustomerType,
                CompanyName = user.CompanyName,
                CinNumber = user.CinNumber,
                FullName = user.FullName,
                Email = user.Email,
                MobileNumber = user.MobileNumber,
                TMName = user.CreatedBySalesExecutive?.FullName,

                // Address
                BillingStreet = user.BillingStreet,
                BillingCity = user.BillingCity,
                BillingState = user.BillingState,
                BillingPincode = user.BillingPincode,
                ShippingStreet = user.ShippingStreet,
                ShippingCity = user.ShippingCity,
                ShippingState = user.ShippingState,
                ShippingPincode = user.ShippingPincode,

                // KYC
                DoctorRegistrationNumber = user.DoctorRegistrationNumber,
                DrugLicenseNumber = user.DrugLicenseNumber,
                GstNumber = user.GstNumber,
                PanNumber = user.PanNumber,
                AadhaarNumber = user.AadhaarNumber,
                LicenseValidDate = user.LicenseValidDate,
                
                // Files (Full URLs)
                DoctorRegistrationCertificate = _fileService.GetFileUrl(user.DoctorRegistrationCertificatePath),
                DrugLicenseFile = _fileService.GetFileUrl(user.DrugLicenseFilePath),
                GstCertificateFile = _fileService.GetFileUrl(user.GstCertificateFilePath),
                SignedAgreementFile = _fileService.GetFileUrl(user.SignedAgreementFilePath),
                CancelledChequeFile = _fileService.GetFileUrl(user.CancelledChequeFilePath),
                
                // Additional Files
                RegistrationApplicationFile = _fileService.GetFileUrl(user.RegistrationApplicationFilePath),
                AddressProofFile = _fileService.GetFileUrl(user.AddressProofFilePath),
                DoctorDeclarationFile = _fileService.GetFileUrl(user.DoctorDeclarationFilePath),
                HospitalRegistrationCertificate = _fileService.GetFileUrl(user.HospitalRegistrationCertificatePath),
                
                // Additional Fields
                AssociateDoctorName = user.AssociateDoctorName,
                DeclarationUnderCompositionScheme = user.DeclarationUnderCompositionScheme,
                
                ApprovalStatus = user.ApprovalStatus,
                ApprovalStatusText = user.ApprovalStatus == (int)ApprovalStatusEnum.Pending ? "Pending" : user.ApprovalStatus == (int)ApprovalStatusEnum.Approved ? "Approved" : "Rejected",
                ApprovalActionBy = user.ApprovalActionBy,
                ApprovalActionDate = user.ApprovalActionDate,
                ApprovalRemarks = user.ApprovalRemarks,
                IsActive = user.IsActive,
                CreatedAt = user.CreatedAt,
                UpdatedAt = user.UpdatedAt,
                CfaCode = user.CfaCode,
                SapCode = user.SapCode,
                BillingStateCode = user.BillingStateCode,
                ShippingStateCode = user.ShippingStateCode,
                ShippingAddresses = user.ShippingAddresses?
                    .Where(a => a.IsActive)
                    .OrderByDescending(a => a.IsDefault)
                    .ThenByDescending(a => a.CreatedAt)
                    .Select(a => new ShippingAddressDto
                    {
                        AddressId = a.AddressId,
                        Street = a.Street,
                        City = a.City,
                        State = a.State,
                        StateCode = a.StateCode,
                        Pincode = a.Pincode,
                        GstNumber = a.GstNumber,
                        IsDefault = a.IsDefault
                    }).ToList()
            };
        }

        /// <summary>
        /// Turns base64 text into bytes. Null or empty input gives an empty array. When the text
        /// contains a comma, only the part after the first comma is decoded, so
        /// "data:application/pdf;base64,QUJD" decodes "QUJD". Text that is not valid base64 makes
        /// Convert.FromBase64String throw a FormatException.
        /// </summary>
        private byte[] ConvertBase64ToBytes(string base64String)
        {
            if (string.IsNullOrEmpty(base64String))
                return Array.Empty<byte>();

            if (base64String.Contains(","))
            {
                base64String = base64String.Split(',')[1];
            }

            return Convert.FromBase64String(base64String);
        }

        /// <summary>
        /// Returns null, not an empty string, for both a null and a zero-length array, so callers
        /// see the two cases the same way.
        /// </summary>
        private string? ConvertBytesToBase64(byte[]? bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return null;

            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Returns the repository's customer list with order statistics. When a payment service is
        /// present, it also requests a checkout URL for each customer whose PendingPayment is above
        /// zero. The calls are awaited one at a time, so ten such customers means ten calls in
        /// sequence. If any call throws, the whole method returns a failure with no list. The
        /// objects are changed in place, so the enumerable returned is the same one the URLs were
        /// written to.
        /// </summary>
        public async Task<(bool Success, string Message, IEnumerable<CustomerListDto>? Customers)> GetCustomerListWithStatsAsync()
        {
            try
            {
                var customers = await _customerRepository.GetCustomersWithOrderStatsAsync();

                // Attach checkout links for customers with pending payments
                if (_paymentService != null)
                {
                    foreach (var customer in customers.Where(c => c.PendingPayment > 0))
                    {
                        var checkoutResult = await _paymentService.GetCheckoutUrlAsync(customer.UserId);
                        customer.CheckoutUrl = checkoutResult.CheckoutUrl;
                    }
                }

                return (true, "Customers with order statistics retrieved successfully", customers);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetCustomerListWithStatsAsync");
                return (false, "An error occurred while retrieving customers", null);
            }
        }

        /// <summary>
        /// Same as the unfiltered list, but filtered by role and optionally by sales executive. A
        /// null id is passed through to the repository unchanged. Checkout URLs are attached only
        /// when the role equals "Doctor", ignoring case, so "doctor" also qualifies. The role is
        /// not checked against the allowed list here.
        /// </summary>
        public async Task<(bool Success, string Message, IEnumerable<CustomerListDto>? Customers)> GetCustomerListByRoleWithStatsAsync(string userRole, Guid? salesExecutiveId = null)
        {
            try
            {
                var customers = await _customerRepository.GetCustomersByRoleWithOrderStatsAsync(userRole, salesExecutiveId);

                // Attach checkout links for doctors with pending payments
                if (_paymentService != null && userRole.Equals("Doctor", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var customer in customers.Where(c => c.PendingPayment > 0))
                    {
                        var checkoutResult = await _paymentService.GetCheckoutUrlAsync(customer.UserId);
                        customer.CheckoutUrl = checkoutResult.CheckoutUrl;
                    }
                }

                return (true, "Customers with order statistics retrieved successfully", customers);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetCustomerListByRoleWithStatsAsync");
                return (false, "An error occurred while retrieving customers by role", null);
            }
        }

        /// <summary>
        /// Type-filtered list with order statistics. No checkout URLs are added, even when a
        /// payment service is available.
        /// </summary>
        public async Task<(bool Success, string Message, IEnumerable<CustomerListDto>? Customers)> GetCustomerListByTypeWithStatsAsync(string customerType)
        {
            try
            {
                var customers = await _customerRepository.GetCustomersByTypeWithOrderStatsAsync(customerType);
                return (true, "Customers with order statistics retrieved successfully", customers);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetCustomerListByTypeWithStatsAsync");
                return (false, "An error occurred while retrieving customers by type", null);
            }
        }

        /// <summary>
        /// The optional sales executive id is passed through to the repository. When it is null,
        /// the repository decides the scope, and this method adds nothing.
        /// </summary>
        public async Task<(bool Success, string Message, IEnumerable<CustomerListDto>? Customers)> GetPendingApprovalsAsync(Guid? salesExecutiveId = null)
        {
            try
            {
                var customers = await _customerRepository.GetPendingApprovalsAsync(salesExecutiveId);
                return (true, "Pending approvals retrieved successfully", customers);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetPendingApprovalsAsync");
                return (false, "An error occurred while retrieving pending approvals", null);
            }
        }

        /// <summary>
        /// Approves a pending customer. An empty approver id is refused before any database call.
        /// The repository applies the approval with the division from the DTO and reports whether
        /// it did. The change is committed only when it did. The customer is then loaded again for
        /// the notification email, and an email failure is logged against the customer while the
        /// approval still reports success.
        /// </summary>
        public async Task<(bool Success, string Message)> ApproveCustomerAsync(ApproveCustomerDto dto, Guid actionBy)
        {
            try
            {
                if (actionBy == Guid.Empty)
                {
                    return (false, "Approver information is required");
                }

                // A false result covers both a missing customer and one that is no longer pending,
                // and the caller gets the same message for either.
                var approved = await _customerRepository.ApproveCustomerAsync(dto.UserId, actionBy, dto.Division);
                if (!approved)
                {
                    return (false, "Customer not found or already processed");
                }

                // The commit comes before the email, so the approval is stored even if the
                // notification step fails.
                await _customerRepository.SaveChangesAsync();

                // Notify Doctor & SalesExecutive
                try
                {
                    // The customer is read again after the commit so the email receives the stored
                    // entity and its CreatedBySalesExecutive navigation. If the reload returns
                    // null, no email is sent and success is still returned.
                    var customer = await _customerRepository.GetByIdAsync(dto.UserId);
                    if (customer != null)
                    {
                        await _emailService.SendCustomerApprovedEmailAsync(customer, customer.CreatedBySalesExecutive);
                    }
                }
                catch (Exception emailEx)
                {
                    await _errorLogger.LogErrorAsync(emailEx, "ApproveCustomerAsync_SendEmail Email Send Fail", null, dto.UserId);
                }

                return (true, "Customer approved successfully");
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "ApproveCustomerAsync");
                return (false, "An error occurred while approving the customer");
            }
        }

        /// <summary>
        /// Rejects a pending customer with the remarks from the DTO. The same empty-actor guard and
        /// false-means-nothing-done rule apply as for approval. No notification email is sent on
        /// this path.
        /// </summary>
        public async Task<(bool Success, string Message)> RejectCustomerAsync(RejectCustomerDto dto, Guid actionBy)
        {
            try
            {
                if (actionBy == Guid.Empty)
                {
                    return (false, "Rejector information is required");
                }

                var rejected = await _customerRepository.RejectCustomerAsync(dto.UserId, actionBy, dto.Remarks);
                if (!rejected)
                {
                    return (false, "Customer not found or already processed");
                }

                // Committed only when the repository reported a change. Whatever the repository
                // set on the entity is saved here.
                await _customerRepository.SaveChangesAsync();
                return (true, "Customer rejected successfully. Customer has been deactivated.");
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "RejectCustomerAsync");
                return (false, "An error occurred while rejecting the customer");
            }
        }

        /// <summary>
        /// Reports whether a mobile number is already registered. Success describes whether the
        /// check ran, and Exists gives the answer. A blank input yields Success false with Exists
        /// false, which callers must not read as "available".
        /// </summary>
        public async Task<(bool Success, string Message, bool Exists)> CheckMobileNumberExistsAsync(string mobileNumber)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(mobileNumber))
                {
                    return (false, "Mobile number is required", false);
                }

                // Trim surrounding whitespace
                mobileNumber = mobileNumber.Trim();

                // The number is trimmed before the query, so " 9876543210 " and "9876543210" are
                // looked up as the same value. No other normalisation, such as removing a country
                // prefix, is done.
                var exists = await _customerRepository.MobileNumberExistsAsync(mobileNumber);
                
                if (exists)
                {
                    return (true, "Mobile number already exists in the system", true);
                }
                else
                {
                    return (true, "Mobile number is available", false);
                }
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "CheckMobileNumberExistsAsync");
                return (false, "An error occurred while checking mobile number availability", false);
            }
        }

        /// <summary>
        /// ToList here runs the mapping inside the try block, so a mapping exception is logged and
        /// returned as a failure, unlike the lazily mapped lists above.
        /// </summary>
        public async Task<(bool Success, string Message, IEnumerable<CustomerResponseDto>? Doctors)> GetDoctorsBySalesExecutiveAsync(Guid salesExecutiveId)
        {
            try
            {
                var doctors = await _customerRepository.GetDoctorsBySalesExecutiveAsync(salesExecutiveId);
                var response = doctors.Select(MapToResponseDto).ToList();
                return (true, "Doctors retrieved successfully", response);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetDoctorsBySalesExecutiveAsync");
                return (false, "An error occurred while retrieving doctors", null);
            }
        }

        /// <summary>
        /// Filtering and paging are done entirely by the repository. This method only wraps the
        /// result and turns exceptions into a failure message.
        /// </summary>
        public async Task<(bool Success, string Message, PaginatedResultDto<CustomerListDto>? Data)> GetPaginatedCustomersAsync(CustomerFilterDto filter)
        {
            try
            {
                var result = await _customerRepository.GetPaginatedCustomersAsync(filter);
                return (true, "Customers retrieved successfully", result);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetPaginatedCustomersAsync");
                return (false, "An error occurred while retrieving customers", null);
            }
        }
    }
}
