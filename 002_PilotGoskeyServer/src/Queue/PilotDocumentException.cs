/*
 * Exception type that carries only a message about a document.
 */
namespace PilotGoskeyServer.Queue;

public sealed class PilotDocumentException(string message) : Exception(message);
