/*
 * Gathers every failure of an IP expansion request into one dictionary keyed by field path, such
 * as additionalIpAddresses[2].ipAddress; an empty dictionary means the request passes. Annotation
 * results are grouped first, and each later check writes its own key, replacing any entry that
 * differs only in case because the dictionary ignores case.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Sockets;
using ZenriZa.HyperV.Agent.Contracts;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// Request rules of an IP expansion: the annotations, the VM confirmation, one unique IPv4 address
/// per entry, and the current administrator password where the guest is changed.
/// </summary>
public static class IpExpansionValidation
{
    public static Dictionary<string, string[]> Validate(IpExpansionRequest request, VmRecord vm, bool requireCurrentPassword)
    {
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(request, new ValidationContext(request), results, validateAllProperties: true);
        // A result that names no member is filed under "request", and several messages on one
        // member stay together in its array.
        var errors = results
            .GroupBy(x => x.MemberNames.FirstOrDefault() ?? "request")
            .ToDictionary(x => x.Key, x => x.Select(y => y.ErrorMessage ?? "Invalid value.").ToArray(), StringComparer.OrdinalIgnoreCase);
        var confirm = request.ConfirmVmId?.Trim() ?? string.Empty;
        if (!confirm.Equals(vm.Id, StringComparison.OrdinalIgnoreCase)
            && !confirm.Equals(vm.OrderId, StringComparison.OrdinalIgnoreCase)
            && !confirm.Equals(vm.Name, StringComparison.OrdinalIgnoreCase))
            errors["confirmVmId"] = ["confirmVmId must match the requested VM."];
        if (requireCurrentPassword && string.IsNullOrWhiteSpace(request.CurrentAdminPassword))
            errors["currentAdminPassword"] = ["The current administrator password is required to change the guest."];
        var addresses = request.AdditionalIpAddresses ?? [];
        for (var index = 0; index < addresses.Count; index++)
        {
            var item = addresses[index];
            if (item is null || !IPAddress.TryParse(item.IpAddress, out var address)
                || address.AddressFamily != AddressFamily.InterNetwork
                || address.ToString() != item.IpAddress)
                errors[$"additionalIpAddresses[{index}].ipAddress"] = ["Each address must be a dotted IPv4 address."];
            else if (item.PrefixLength is < 1 or > 32)
                errors[$"additionalIpAddresses[{index}].prefixLength"] = ["The prefix length must be between 1 and 32."];
        }
        // Duplicates are found by exact text after null items are skipped.
        if (addresses.Where(x => x is not null).GroupBy(x => x.IpAddress).Any(x => x.Count() > 1))
            errors["additionalIpAddresses"] = ["Each address may be listed only once."];
        return errors;
    }
}
