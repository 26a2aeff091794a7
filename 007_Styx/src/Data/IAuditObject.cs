/*
 * Exposes a deletion flag plus nullable creation and modification timestamps and certificate ids.
 */
using System;

namespace Styx.Data
{
    public interface IAuditObject
    {
        bool IsDeleted { get; }

        DateTime? CreatedDate { get; }
        Int64? CreatedByCertificateId { get; }

        DateTime? ModifiedDate { get; }
        Int64? ModifiedByCertificateId { get; }
    }
}
