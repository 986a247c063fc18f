/*
 * Four generic wrappers that each hold a query expression and compile it with CompiledQuery on the
 * first Invoke, then reuse the compiled delegate on later calls. The number in each name counts
 * the parameters after the ObjectContext, which always comes first; QueryAdapter2, for example,
 * takes a context plus two arguments.
 */
using System;
using System.Data.Entity.Core.Objects;
using System.Linq.Expressions;

namespace Ellemex.Framework.MediaLibrary
{
    public class QueryAdapter4<TArg0, TArg1, TArg2, TArg3, TArg4, TResult>
        where TArg0 : ObjectContext
    {
        private Expression<Func<TArg0, TArg1, TArg2, TArg3, TArg4, TResult>> expression;
        /// <summary>
        /// Null until the first Invoke, and reused after that.
        /// </summary>
        private Func<TArg0, TArg1, TArg2, TArg3, TArg4, TResult> compiledQuery;

        public QueryAdapter4(Expression<Func<TArg0, TArg1, TArg2, TArg3, TArg4, TResult>> expression)
        {
            // The expression is stored unchecked, so a null expression only fails when Invoke
            // tries to compile it.
            this.expression = expression;
        }

        public TResult Invoke(TArg0 arg0, TArg1 arg1, TArg2 arg2, TArg3 arg3, TArg4 arg4)
        {
            // The first call pays the compile cost; later calls run the cached delegate directly
            // with the given arguments.
            if (compiledQuery == null)
            {
                compiledQuery = CompiledQuery.Compile<TArg0, TArg1, TArg2, TArg3, TArg4, TResult>(expression);
            }

            return compiledQuery(arg0, arg1, arg2, arg3, arg4);
        }
    }

    /// <summary>
    /// Same lazy-compile pattern as QueryAdapter4, with three parameters after the context.
    /// </summary>
    public class QueryAdapter3<TArg0, TArg1, TArg2, TArg3, TResult>
    where TArg0 : ObjectContext
    {
        private Expression<Func<TArg0, TArg1, TArg2, TArg3, TResult>> expression;
        private Func<TArg0, TArg1, TArg2, TArg3, TResult> compiledQuery;

        public QueryAdapter3(Expression<Func<TArg0, TArg1, TArg2, TArg3, TResult>> expression)
        {
            this.expression = expression;
        }

        public TResult Invoke(TArg0 arg0, TArg1 arg1, TArg2 arg2, TArg3 arg3)
        {
            if (compiledQuery == null)
            {
                compiledQuery = CompiledQuery.Compile<TArg0, TArg1, TArg2, TArg3, TResult>(expression);
            }

            return compiledQuery(arg0, arg1, arg2, arg3);
        }
    }

    public class QueryAdapter2<TArg0, TArg1, TArg2, TResult>
        where TArg0 : ObjectContext
    {
        private Expression<Func<TArg0, TArg1, TArg2, TResult>> expression;
        private Func<TArg0, TArg1, TArg2, TResult> compiledQuery;

        public QueryAdapter2(Expression<Func<TArg0, TArg1, TArg2, TResult>> expression)
        {
            this.expression = expression;
        }

        public TResult Invoke(TArg0 arg0, TArg1 arg1, TArg2 arg2)
        {
            if (compiledQuery == null)
            {
                compiledQuery = CompiledQuery.Compile<TArg0, TArg1, TArg2, TResult>(expression);
            }

            return compiledQuery(arg0, arg1, arg2);
        }
    }

    /// <summary>
    /// Same pattern again, with a single parameter after the context.
    /// </summary>
    public class QueryAdapter1<TArg0, TArg1, TResult>
        where TArg0 : ObjectContext
    {
        private Expression<Func<TArg0, TArg1, TResult>> expression;
        private Func<TArg0, TArg1, TResult> compiledQuery;

        public QueryAdapter1(Expression<Func<TArg0, TArg1, TResult>> expression)
        {
            this.expression = expression;
        }

        public TResult Invoke(TArg0 arg0, TArg1 arg1)
        {
            if (compiledQuery == null)
            {
                compiledQuery = CompiledQuery.Compile<TArg0, TArg1, TResult>(expression);
            }

            return compiledQuery(arg0, arg1);
        }
    }
}
