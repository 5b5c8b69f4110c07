/*
 * Exception type for storage failures, with an optional inner exception.
 */
using System;

namespace Cynovik.RemoteManager.Storage;

public class StorageException : Exception
{
    public StorageException(string message, Exception? inner = null) : base(message, inner) { }
}
