namespace PilotGoskeyServer.Queue;

// A completed ГосКлюч operation joined with PKCS#7 bytes.
public sealed record SignatureToWrite(Guid FileId, Guid SignatureRequestId, byte[] Signature);
