/*
 * Handles profile requests for one user by calling an injected profile repository and mapping the
 * loaded entities into response DTOs. Every public method wraps its work in a try/catch and
 * returns a tuple whose Success flag and Message describe the outcome. As a result, repository
 * exceptions reach callers as a failed tuple carrying the exception text rather than as thrown
 * errors. Reading a profile may also write: when the user row holds a complete shipping address in
 * its own columns and no ShippingAddresses rows exist, one default address row is created from
 * those columns and the user is reloaded before mapping. Each shipping address read, add, update,
 * delete and default change makes one repository call and reports or maps its result.
 */
using Microsoft.Extensions.Configuration;
using DorveLia_DataAccess.Repositories;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    /// <summary>
    /// Holds no state beyond the repository reference, so each call depends only on its arguments
    /// and on what the repository returns.
    /// </summary>
    public class ProfileService : IProfileService
    {
        private readonly IProfileRepository _profileRepository;

        public ProfileService(IProfileRepository profileRepository)
        {
            _profileRepository = profileRepository;
        }

        /// <summary>
        /// Returns (false, "User not found", null) when the repository finds no user. On success
        /// the DTO copies personal, company, shipping and hierarchy fields. ShippingAddresses
        /// becomes an empty list, never null, when the user's collection is null.
        /// </summary>
        public async Task<(bool Success, string Message, ProfileResponseDto? Profile)> GetUserProfileAsync(Guid userId)
        {
            try
            {
                var user = await _profileRepository.GetUserProfileByIdAsync(userId);

                if (user == null)
                {
                    return (false, "User not found", null);
                }

                // Migrate legacy shipping fields to ShippingAddresses if they exist
                if (!string.IsNullOrWhiteSpace(user.ShippingStreet) && 
                    !string.IsNullOrWhiteSpace(user.ShippingCity) && 
                    !string.IsNullOrWhiteSpace(user.ShippingState) && 
                    !string.IsNullOrWhiteSpace(user.ShippingPincode))
                {
                    // Only migrate when the user has no shipping addresses yet
                    if (user.ShippingAddresses == null || !user.ShippingAddresses.Any())
                    {
                        // Create the shipping address from legacy fields
                        var newShippingAddress = new ShippingAddress
                        {
                            UserId = user.UserId,
                            Street = user.ShippingStreet,
                            City = user.ShippingCity,
                            State = user.ShippingState,
                            StateCode = user.ShippingStateCode,
                            Pincode = user.ShippingPincode,
                            GstNumber = user.GstNumber, // Copy GST from user if available
                            IsDefault = true,
                            IsActive = true,
                            CreatedAt = DateTime.UtcNow
                        };

                        // The migration needs all four of street, city, state and pincode to be
                        // non-blank, while StateCode and GstNumber are copied even when empty.
                        // This method does not clear the user's own shipping columns. On later
                        // reads the condition still holds, but nothing is added because the user
                        // now has an address. Example: with those four fields filled and zero
                        // addresses, the first read adds one address with IsDefault true, and a
                        // second read finds one address and adds nothing.
                        await _profileRepository.AddShippingAddressAsync(newShippingAddress);
                        
                        // Reload user to get the updated shipping addresses
                        user = await _profileRepository.GetUserProfileByIdAsync(userId);
                    }
                }

                // After a migration this maps the reloaded user, so the address just inserted
                // appears in ShippingAddresses alongside the flat company and hierarchy fields.
                var profileDto = new ProfileResponseDto
                {
                    UserId = user.UserId,
                    UserRole = user.UserRole,
                    CustomerType = user.CustomerType,
                    PersonalInfo = new PersonalInformationDto
                    {
                        FullName = user.FullName,
                        Email = user.Email,
                        MobileNumber = user.MobileNumber
                    },
                    CompanyInfo = new CompanyInformationDto
                    {
                        CompanyName = user.CompanyName,
                        DrugLicenseNumber = user.DrugLicenseNumber,
                        CinNumber = user.CinNumber,
                        GstNumber = user.GstNumber,
                        PanNumber = user.PanNumber,
                        LicenseValidDate = user.LicenseValidDate,
                        BillingStreet = user.BillingStreet,
                        BillingCity = user.BillingCity,
                        BillingState = user.BillingState,
                        BillingPincode = user.BillingPincode
                    },
                    ShippingAddresses = user.ShippingAddresses?.Select(a => new ShippingAddressDto
                    {
                        AddressId = a.AddressId,
                        Street = a.Street,
                        City = a.City,
                        State = a.State,
                        StateCode = a.StateCode,
                        Pincode = a.Pincode,
                        GstNumber = a.GstNumber,
                        IsDefault = a.IsDefault
                    }).ToList() ?? new List<ShippingAddressDto>(),
                    CreatedAt = user.CreatedAt,
                    UpdatedAt = user.UpdatedAt,
                    
                    // Hierarchy codes
                    CustomerCode = user.CustomerCode,
                    EmpCode = user.EmpCode,
                    HeadQuarter = user.HeadQuarter,
                    DivisionCode = user.DivisionCode,
                    RmEmpCode = user.RmEmpCode,
                    RmName = user.RmName,
                    RmEmailId = user.RmEmailId,
                    RmHeadQuarter = user.RmHeadQuarter,
                    ZmEmpCode = user.ZmEmpCode,
                    ZmName = user.ZmName,
                    ZmEmailId = user.ZmEmailId,
                    ZsmHeadQuarter = user.ZsmHeadQuarter,
                    BuEmpCode = user.BuEmpCode,
                    BuName = user.BuName,
                    BuEmailId = user.BuEmailId,
                    Marketing1EmpCode = user.Marketing1EmpCode,
                    Marketing1Name = user.Marketing1Name,
                    Marketing1EmailId = user.Marketing1EmailId,
                    Marketing2EmpCode = user.Marketing2EmpCode,
                    Marketing2Name = user.Marketing2Name,
                    Marketing2EmailId = user.Marketing2EmailId,
                    NsmEmpCode = user.NsmEmpCode,
                    NsmName = user.NsmName,
                    NsmEmailId = user.NsmEmailId,
                    ScmEmpCode = user.ScmEmpCode,
                    ScmName = user.ScmName,
                    ScmEmailId = user.ScmEmailId
                };

                return (true, "Profile retrieved successfully", profileDto);
            }
            catch (Exception ex)
            {
                // The exception message is passed back to the caller verbatim, and nothing is
                // logged in this class.
                return (false, $"Error retrieving profile: {ex.Message}", null);
            }
        }

        /// <summary>
        /// The uniqueness check runs first, and the update is attempted only when the repository
        /// reports that dto.Email is not held by a user other than userId. The check and the update
        /// are separate repository calls.
        /// </summary>
        public async Task<(bool Success, string Message)> UpdatePersonalInfoAsync(Guid userId, UpdatePersonalInfoDto dto)
        {
            try
            {
                // Check if email is already used by another user
                var emailExists = await _profileRepository.EmailExistsForOtherUserAsync(dto.Email, userId);

                if (emailExists)
                {
                    return (false, "Email is already in use by another user");
                }

                var success = await _profileRepository.UpdatePersonalInfoAsync(
                    userId,
                    dto.FullName,
                    dto.Email,
                    dto.MobileNumber
                );

                // The repository's false result stands for either a missing user or a failed
                // write, and the message does not distinguish the two.
                if (!success)
                {
                    return (false, "User not found or update failed");
                }

                return (true, "Personal information updated successfully");
            }
            catch (Exception ex)
            {
                return (false, $"Error updating personal information: {ex.Message}");
            }
        }

        /// <summary>
        /// Forwards only company name, drug licence number, CIN and the four billing address
        /// fields. GstNumber, PanNumber and LicenseValidDate, which the profile read returns, are
        /// not passed to this update.
        /// </summary>
        public async Task<(bool Success, string Message)> UpdateCompanyInfoAsync(Guid userId, UpdateCompanyInfoDto dto)
        {
            try
            {
                var success = await _profileRepository.UpdateCompanyInfoAsync(
                    userId,
                    dto.CompanyName,
                    dto.DrugLicenseNumber,
                    dto.CinNumber,
                    dto.BillingStreet,
                    dto.BillingCity,
                    dto.BillingState,
                    dto.BillingPincode
                );

                if (!success)
                {
                    return (false, "User not found or update failed");
                }

                return (true, "Company information updated successfully");
            }
            catch (Exception ex)
            {
                return (false, $"Error updating company information: {ex.Message}");
            }
        }

        // Shipping Address Methods
        public async Task<(bool Success, string Message, List<ShippingAddressDto>? Addresses)> GetShippingAddressesAsync(Guid userId)
        {
            try
            {
                // Maps each address with the same field set used for the profile's
                // ShippingAddresses list. An empty repository result yields success with an empty
                // list.
                var addresses = await _profileRepository.GetUserShippingAddressesAsync(userId);
                var dtoList = addresses.Select(a => new ShippingAddressDto
                {
                    AddressId = a.AddressId,
                    Street = a.Street,
                    City = a.City,
                    State = a.State,
                    StateCode = a.StateCode,
                    Pincode = a.Pincode,
                    GstNumber = a.GstNumber,
                    IsDefault = a.IsDefault
                }).ToList();

                return (true, "Shipping addresses retrieved successfully", dtoList);
            }
            catch (Exception ex)
            {
                return (false, $"Error retrieving shipping addresses: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Builds a new entity from the DTO, assigning it to userId and taking IsDefault exactly as
        /// given.
        /// </summary>
        public async Task<(bool Success, string Message, ShippingAddressDto? Address)> AddShippingAddressAsync(Guid userId, AddShippingAddressDto dto)
        {
            try
            {
                var address = new ShippingAddress
                {
                    UserId = userId,
                    Street = dto.Street,
                    City = dto.City,
                    State = dto.State,
                    StateCode = dto.StateCode,
                    Pincode = dto.Pincode,
                    GstNumber = dto.GstNumber,
                    IsDefault = dto.IsDefault
                };

                // The response is mapped from the entity the repository returns, not the one built
                // above, so values set during the insert, such as AddressId, come from the
                // returned object.
                var created = await _profileRepository.AddShippingAddressAsync(address);

                var result = new ShippingAddressDto
                {
                    AddressId = created.AddressId,
                    Street = created.Street,
                    City = created.City,
                    State = created.State,
                    StateCode = created.StateCode,
                    Pincode = created.Pincode,
                    GstNumber = created.GstNumber,
                    IsDefault = created.IsDefault
                };

                return (true, "Shipping address added successfully", result);
            }
            catch (Exception ex)
            {
                return (false, $"Error adding shipping address: {ex.Message}", null);
            }
        }

        /// <summary>
        /// The entity carries both dto.AddressId and userId, so the repository receives the owner
        /// together with the address being changed.
        /// </summary>
        public async Task<(bool Success, string Message)> UpdateShippingAddressAsync(Guid userId, UpdateShippingAddressDto dto)
        {
            try
            {
                var address = new ShippingAddress
                {
                    AddressId = dto.AddressId,
                    UserId = userId,
                    Street = dto.Street,
                    City = dto.City,
                    State = dto.State,
                    StateCode = dto.StateCode,
                    Pincode = dto.Pincode,
                    GstNumber = dto.GstNumber,
                    IsDefault = dto.IsDefault
                };

                var success = await _profileRepository.UpdateShippingAddressAsync(address);

                if (!success)
                {
                    return (false, "Shipping address not found or update failed");
                }

                return (true, "Shipping address updated successfully");
            }
            catch (Exception ex)
            {
                return (false, $"Error updating shipping address: {ex.Message}");
            }
        }

        public async Task<(bool Success, string Message)> DeleteShippingAddressAsync(Guid userId, Guid addressId)
        {
            try
            {
                // Arguments go in as addressId first and then userId, the reverse of this method's
                // parameter order.
                var success = await _profileRepository.DeleteShippingAddressAsync(addressId, userId);

                if (!success)
                {
                    return (false, "Shipping address not found or delete failed");
                }

                return (true, "Shipping address deleted successfully");
            }
            catch (Exception ex)
            {
                return (false, $"Error deleting shipping address: {ex.Message}");
            }
        }

        /// <summary>
        /// This overload supplies only the address id, so no owning user is passed to the
        /// repository for the delete.
        /// </summary>
        public async Task<(bool Success, string Message)> DeleteShippingAddressAsync(Guid addressId)
        {
            try
            {
                var success = await _profileRepository.DeleteShippingAddressAsync(addressId);

                if (!success)
                {
                    return (false, "Shipping address not found or delete failed");
                }

                return (true, "Shipping address deleted successfully");
            }
            catch (Exception ex)
            {
                return (false, $"Error deleting shipping address: {ex.Message}");
            }
        }

        public async Task<(bool Success, string Message)> SetDefaultAddressAsync(Guid userId, Guid addressId)
        {
            try
            {
                // Arguments go in as addressId and then userId, reversed from the parameters. This
                // method changes no other address itself, so any change to a previous default
                // address rests with the repository call.
                var success = await _profileRepository.SetDefaultAddressAsync(addressId, userId);

                if (!success)
                {
                    return (false, "Shipping address not found or update failed");
                }

                return (true, "Default shipping address set successfully");
            }
            catch (Exception ex)
            {
                return (false, $"Error setting default address: {ex.Message}");
            }
        }
    }
}
