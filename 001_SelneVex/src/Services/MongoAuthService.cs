/*
 * Declares two immutable records: a local mongod auth snapshot with reachability, enforcement and
 * config path, and a success-and-message outcome.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;
using MongoDB.Driver;

namespace SelneVex.Services;

/// <summary>Snapshot of the local mongod's auth posture.</summary>
public record MongoAuthStatus(
    bool   Reachable,
    bool   AuthEnforced,
    string ConfigPath,
    string Detail);

public record MongoAuthResult(bool Success, string Message);
