/*
 * Signals that original bytes for an edit are gone while local writes remain.
 */
using System;
using System.IO;

namespace Spools.Windows.Provider;

sealed class SourceUnavailableException(Exception cause)
    : IOException("The original bytes needed by this edit are unavailable. Local written bytes are retained.", cause);
