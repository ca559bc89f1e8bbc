/*
 * Moves a SupplyMovementProof between objects and JSON in two layouts. Commands carry it flattened
 * into prefixed top-level keys behind a hasMovementProof flag, written by WriteCommand and read
 * back by ReadCommand. Receipts carry it as a nested movementProof object whose positions have x,
 * y and z keys, read by ReadReceipt. Every coordinate and the stopping distance must be a JSON
 * number, or reading throws InvalidDataException.
 */
using forever.Goap.Execution;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace forever.Goap.Authority;

public static class SupplyMovementJson
{
    public static void WriteCommand(JObject body, SupplyMovementProof? proof)
    {
        body["hasMovementProof"] = proof is not null;
        if (proof is null) return;
        WritePosition(body, "requestedTarget", proof.RequestedTarget);
        WritePosition(body, "acceptedTarget", proof.AcceptedTarget);
        // The actual position is stored under the "arrival" prefix, giving keys such as arrivalX,
        // arrivalY and arrivalZ, which ReadCommand reads back.
        WritePosition(body, "arrival", proof.ActualPosition);
        body["stoppingDistance"] = proof.StoppingDistance;
    }

    public static SupplyMovementProof? ReadCommand(JObject body)
    {
        // A missing flag reads as no proof, as does an explicit false. A flag of any non-boolean
        // type, including the string "true", throws.
        if (body["hasMovementProof"] is null) return null;
        if (body["hasMovementProof"]!.Type != JTokenType.Boolean)
            throw new InvalidDataException("Invalid movement proof flag.");
        if (!body.Value<bool>("hasMovementProof")) return null;
        return new(
            ReadPosition(body, "requestedTarget"),
            ReadPosition(body, "acceptedTarget"),
            ReadPosition(body, "arrival"),
            RequiredNumber(body, "stoppingDistance"));
    }

    public static SupplyMovementProof? ReadReceipt(JObject body)
    {
        var token = body["movementProof"];
        // An absent or JSON-null movementProof means no proof, and any other non-object value
        // throws.
        if (token is null || token.Type == JTokenType.Null) return null;
        var nested = token as JObject ?? throw new InvalidDataException("Invalid movement receipt.");
        return new(
            ReadNestedPosition(nested, "requestedTarget"),
            ReadNestedPosition(nested, "acceptedTarget"),
            ReadNestedPosition(nested, "actualPosition"),
            RequiredNumber(nested, "stoppingDistance"));
    }

    private static SupplyPosition ReadNestedPosition(JObject body, string name)
    {
        var value = body[name] as JObject ?? throw new InvalidDataException("Missing acknowledged position: " + name);
        return new(RequiredNumber(value, "x"), RequiredNumber(value, "y"), RequiredNumber(value, "z"));
    }

    private static void WritePosition(JObject body, string prefix, SupplyPosition position)
    {
        body[prefix + "X"] = position.X;
        body[prefix + "Y"] = position.Y;
        body[prefix + "Z"] = position.Z;
    }

    private static SupplyPosition ReadPosition(JObject body, string prefix)
        => new(RequiredNumber(body, prefix + "X"), RequiredNumber(body, prefix + "Y"), RequiredNumber(body, prefix + "Z"));

    private static double RequiredNumber(JObject body, string key)
    {
        // Integer and float tokens both pass and become double, while strings, booleans and nulls
        // are rejected just like a missing key.
        if (body[key] is null || body[key]!.Type != JTokenType.Float && body[key]!.Type != JTokenType.Integer)
            throw new InvalidDataException("Missing movement proof value: " + key);
        return body[key]!.ToObject<double>();
    }
}
