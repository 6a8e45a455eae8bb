/*
 * Exception carrying a message, a denied flag and an optional numeric status code.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace ValviNor
{
    internal sealed class LicenseException : Exception
    {
        public LicenseException(string message, bool denied = false, int? statusCode = null) : base(message) { Denied = denied; StatusCode = statusCode; }
        internal bool Denied { get; }
        /// <summary>
        /// Null when the constructor was given no status code.
        /// </summary>
        internal int? StatusCode { get; }
    }
}
