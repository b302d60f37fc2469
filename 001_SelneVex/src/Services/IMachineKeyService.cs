using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;

namespace SelneVex.Services;

/// <summary>
/// The same key is used for symmetric encryption across the whole application.
/// </summary>
public interface IMachineKeyService
{
    /// <summary>
    /// Retrieves the master key used across the application for symmetric encryption.
    /// </summary>
    byte[] GetMachineKey();
}
