/*
 * Reads and updates a user's own profile and manages their shipping addresses on one
 * ApplicationDbContext. Each write method loads its row, changes it and calls SaveChangesAsync
 * itself, and the bool-returning ones give false when no undeleted user or active address matches.
 * FindAsync is the shared address lookup, and ClearDefaultAsync unsets default flags in memory so
 * the caller's single save writes the old and new default together.
 */
using DorveLia_DataAccess.Data;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace DorveLia_DataAccess.Repositories;

/// <summary>A user's own profile and addresses. A user has at most one default shipping address.</summary>
public class ProfileRepository : IProfileRepository
{
    private readonly ApplicationDbContext _context;

    public ProfileRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<User?> GetUserProfileByIdAsync(Guid userId)
    {
        // The filtered Include loads only active addresses into ShippingAddresses, and a
        // soft-deleted user yields null.
        return await _context.Users
            .Include(u => u.ShippingAddresses.Where(a => a.IsActive))
            .FirstOrDefaultAsync(u => u.UserId == userId && !u.IsDeleted);
    }

    public async Task<bool> EmailExistsForOtherUserAsync(string email, Guid userId)
    {
        // Both sides are lower-cased so a difference in case still matches, and the user's own row
        // is excluded so keeping the current email is not a conflict.
        return await _context.Users.AnyAsync(u => !u.IsDeleted && u.UserId != userId && u.Email.ToLower() == email.ToLower());
    }

    public async Task<bool> UpdatePersonalInfoAsync(Guid userId, string? fullName, string email, string? mobileNumber)
    {
        var user = await _context.Users.FirstOrDefaultAsync(u => u.UserId == userId && !u.IsDeleted);
        if (user == null) return false;

        // A null argument keeps the stored value but an empty string overwrites it. Email has no
        // such fallback and is always replaced.
        user.FullName = fullName ?? user.FullName;
        user.Email = email;
        user.MobileNumber = mobileNumber ?? user.MobileNumber;
        user.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        return true;
    }

    public async Task<bool> UpdateCompanyInfoAsync(Guid userId, string? companyName, string? drugLicenseNumber, string? cinNumber,
        string? billingStreet, string? billingCity, string? billingState, string? billingPincode)
    {
        var user = await _context.Users.FirstOrDefaultAsync(u => u.UserId == userId && !u.IsDeleted);
        if (user == null) return false;

        user.CompanyName = companyName ?? user.CompanyName;
        user.DrugLicenseNumber = drugLicenseNumber ?? user.DrugLicenseNumber;
        user.CinNumber = cinNumber ?? user.CinNumber;
        user.BillingStreet = billingStreet ?? user.BillingStreet;
        user.BillingCity = billingCity ?? user.BillingCity;
        user.BillingState = billingState ?? user.BillingState;
        user.BillingPincode = billingPincode ?? user.BillingPincode;
        user.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        return true;
    }

    public async Task<IEnumerable<ShippingAddress>> GetUserShippingAddressesAsync(Guid userId)
    {
        return await _context.ShippingAddresses
            .Where(a => a.UserId == userId && a.IsActive)
            .OrderByDescending(a => a.IsDefault).ThenBy(a => a.CreatedAt)
            .ToListAsync();
    }

    public async Task<ShippingAddress> AddShippingAddressAsync(ShippingAddress address)
    {
        // This is checked before the insert, so a user's first active address becomes the default
        // even when IsDefault is false.
        var isFirst = !await _context.ShippingAddresses.AnyAsync(a => a.UserId == address.UserId && a.IsActive);
        if (address.IsDefault || isFirst)
        {
            // The cleared flags change only in memory here and are written with the insert by the
            // SaveChangesAsync below.
            await ClearDefaultAsync(address.UserId);
            address.IsDefault = true;
        }
        address.IsActive = true;
        if (address.CreatedAt == default) address.CreatedAt = DateTime.UtcNow;

        await _context.ShippingAddresses.AddAsync(address);
        await _context.SaveChangesAsync();
        return address;
    }

    public async Task<bool> UpdateShippingAddressAsync(ShippingAddress address)
    {
        // Passing address.UserId means an address owned by another user is not found and the
        // method returns false.
        var existing = await FindAsync(address.AddressId, address.UserId);
        if (existing == null) return false;

        // Defaults are cleared only when this address becomes the default. Saving IsDefault false
        // on the current default leaves the user with no default.
        if (address.IsDefault) await ClearDefaultAsync(address.UserId);
        existing.Street = address.Street;
        existing.City = address.City;
        existing.State = address.State;
        existing.StateCode = address.StateCode;
        existing.Pincode = address.Pincode;
        existing.GstNumber = address.GstNumber;
        existing.IsDefault = address.IsDefault;
        existing.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>Marks the address inactive: orders keep pointing at it.</summary>
    public async Task<bool> DeleteShippingAddressAsync(Guid addressId, Guid? userId = null)
    {
        // A null userId finds the address whatever its owner.
        var address = await FindAsync(addressId, userId);
        if (address == null) return false;

        address.IsActive = false;
        // No other address is promoted, so removing the default leaves the user without one until
        // another is set.
        address.IsDefault = false;
        address.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        return true;
    }

    public async Task<bool> SetDefaultAddressAsync(Guid addressId, Guid userId)
    {
        var address = await FindAsync(addressId, userId);
        if (address == null) return false;

        // Clearing also unsets this address if it was already the default. The next line sets it
        // again, and one save writes both.
        await ClearDefaultAsync(userId);
        address.IsDefault = true;
        address.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        return true;
    }

    private async Task<ShippingAddress?> FindAsync(Guid addressId, Guid? userId)
    {
        return await _context.ShippingAddresses.FirstOrDefaultAsync(a =>
            a.AddressId == addressId && a.IsActive && (userId == null || a.UserId == userId));
    }

    private async Task ClearDefaultAsync(Guid userId)
    {
        // Matches every address of the user with IsDefault set, active or not, and changes the
        // flags only in memory. Nothing is saved until the caller saves.
        var defaults = await _context.ShippingAddresses.Where(a => a.UserId == userId && a.IsDefault).ToListAsync();
        defaults.ForEach(a => a.IsDefault = false);
    }
}
