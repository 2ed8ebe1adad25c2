/*
 * Declares an immutable record pairing a name with an organization URL.
 */
using System;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BraneNia.Cli;

/// <summary>
/// Record equality compares both Name and OrganizationUrl by value.
/// </summary>
internal sealed record ODataEnvironment(string Name, Uri OrganizationUrl);
