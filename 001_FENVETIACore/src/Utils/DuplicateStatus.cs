/*
 * Declares duplicate statuses; Exact and NearDuplicate are aliases equal to ByteEqual and
 * MetaEqual.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using FENVETIA.Core;
using FENVETIA.Core.Services;

namespace FENVETIA.Core.Utils
{
    public enum DuplicateStatus { None, ByteEqual, MetaEqual, Exact = ByteEqual, NearDuplicate = MetaEqual }
}
