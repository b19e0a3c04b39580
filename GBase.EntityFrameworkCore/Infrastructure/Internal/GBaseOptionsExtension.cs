/*
 * Holds the GBase provider's single option, a nullable row-number paging flag, and registers the
 * provider's services when EF Core builds its service provider. The flag is changed by cloning:
 * WithRowNumberPaging copies the extension through the copy constructor and sets the flag on the
 * copy, leaving the original untouched. The nested ExtensionInfo reports the flag in debug info
 * and mixes it into the service provider hash, caching the hash after first use.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GBase.EntityFrameworkCore.Extensions;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Infrastructure.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace GBase.EntityFrameworkCore.Infrastructure.Internal
{
    public class GBaseOptionsExtension : RelationalOptionsExtension
    {
        private sealed class ExtensionInfo : RelationalExtensionInfo
        {
            private int? _serviceProviderHash;

            private string _logFragment;

            private new GBaseOptionsExtension Extension => (GBaseOptionsExtension)base.Extension;

            public override bool IsDatabaseProvider => true;

            public override string LogFragment
            {
                get
                {
                    // Built once and cached; it only repeats the base fragment and adds nothing
                    // for the paging flag.
                    if (_logFragment == null)
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.Append(base.LogFragment);
                        _logFragment = stringBuilder.ToString();
                    }

                    return _logFragment;
                }
            }

            public ExtensionInfo(IDbContextOptionsExtension extension)
                : base(extension)
            {
            }

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            {
                // Null and false both print "0", because false hashes to 0 and null falls back to
                // 0; true prints "1".
                debugInfo["GBase:UseRowNumberForPaging"] = (Extension._rowNumberPaging?.GetHashCode() ?? 0).ToString(CultureInfo.InvariantCulture);
            }

            public override int GetServiceProviderHashCode()
            {
                if (!_serviceProviderHash.HasValue)
                {
                    // Multiplying by 397 before the XOR spreads the base hash's bits; for example,
                    // a base hash of 1 with the flag true (hash 1) gives 397 ^ 1 = 396.
                    _serviceProviderHash = (397 * base.GetServiceProviderHashCode()) ^ (Extension._rowNumberPaging?.GetHashCode() ?? 0);
                }

                return _serviceProviderHash.Value;
            }
        }

        private DbContextOptionsExtensionInfo _info;

        private bool? _rowNumberPaging;

        public override DbContextOptionsExtensionInfo Info => _info ?? (_info = new ExtensionInfo(this));

        public virtual bool? RowNumberPaging => _rowNumberPaging;

        public GBaseOptionsExtension()
        {
        }

        public GBaseOptionsExtension(GBaseOptionsExtension copyFrom)
            : base(copyFrom)
        {
            // Without this copy, every Clone would reset the flag to null.
            _rowNumberPaging = copyFrom._rowNumberPaging;
        }

        protected override RelationalOptionsExtension Clone()
        {
            return new GBaseOptionsExtension(this);
        }

        public virtual GBaseOptionsExtension WithRowNumberPaging(bool rowNumberPaging)
        {
            var clone = (GBaseOptionsExtension)Clone();
            clone._rowNumberPaging = rowNumberPaging;
            return clone;
        }

        public override void ApplyServices(IServiceCollection services)
        {
            services.AddEntityFrameworkGBase();
        }
    }
}
