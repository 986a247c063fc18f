/*
 * Holds a query expression over an ObjectContext and compiles it with CompiledQuery only on the
 * first Invoke; later calls reuse the cached delegate and pass their context to it.
 */
using System;

using System.Linq.Expressions;
using System.Data.Entity.Core.Objects;

namespace Ellemex.Framework.MediaLibrary
{
    public class QueryAdapter0<TArg0, TResult>
        where TArg0 : ObjectContext
    {
        private Func<TArg0, TResult> compiledQuery;
        private Expression<Func<TArg0, TResult>> expression;

        public QueryAdapter0(Expression<Func<TArg0, TResult>> expression)
        {
            this.expression = expression;
        }

        public TResult Invoke(TArg0 arg0)
        {
            if (compiledQuery == null)
                compiledQuery = CompiledQuery.Compile(this.expression);

            return compiledQuery.Invoke(arg0);
        }
    }
}
