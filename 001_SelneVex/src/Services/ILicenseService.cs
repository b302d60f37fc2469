using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelneVex.Models;
using SelneVex.Data;
using Microsoft.EntityFrameworkCore;

namespace SelneVex.Services;

/// <summary>
/// IsValid and GetState are synchronous, while activation and validation go over the network.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// Answers from the stored state without contacting the server.
    /// </summary>
    bool IsValid();
    LicenseState GetState();
    /// <summary>
    /// Message holds the text to show whether activation succeeded or failed.
    /// </summary>
    Task<(bool Success, string Message)> ActivateAsync(string licenseKey);
    Task<bool> ValidateAsync();
    Task DeactivateAsync();

    /// <summary>True if the active license includes the given feature.</summary>
    bool HasFeature(Feature feature);

    /// <summary>Requires that the license grants the feature.</summary>
    void RequireFeature(Feature feature);
}
