/*
 * Batch status lookup shapes: KeysStatusRequest lists key strings, and KeysStatusResponse returns
 * one KeyStatusDto per result with status and optional expiry.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Licensing.Dtos
{
    public class KeyStatusDto
    {
        public string Key { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public DateTime? ExpiresAt { get; set; }
    }

    public class KeysStatusResponse
    {
        /// <summary>
        /// Initialized empty so callers can add or enumerate without null checks.
        /// </summary>
        public List<KeyStatusDto> Results { get; set; } = new();
    }

    public class KeysStatusRequest
    {
        public List<string> Keys { get; set; } = new();
    }
}
