/*
 * Declares a payload with its signature and an endpoint with a PEM public key.
 */
using System.Net.Http;
using System.Text.Json;
namespace LabelStudio;
public sealed record SignedMessage(string Payload,string Signature);
public sealed record ClientConfiguration(string Endpoint,string PublicKeyPem);
