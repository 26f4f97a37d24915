/*
 * Wraps a query lambda that has up to four parameters, so it can be enumerated many times with
 * changing arguments. The constructor rewrites each parameter in the body as a read of the
 * matching Param field on this instance and evaluates the result once. SetParameters writes those
 * fields and advances a version number. Each enumerator records that version and refuses to
 * continue once it changes. A count of open enumerators drives a flag, and the Changed event is
 * raised whenever that flag flips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using C1;
using C1.LiveLinq.Expressions;
using C1.LiveLinq.Indexing;

class QueryResult<TIn1, TIn2, TIn3, TIn4, TOut> : IIndexedSource<TOut>, IEnumerable<TOut>, IChangeNotifier
{
    private readonly LambdaExpression _queryExp;
    private IEnumerable<TOut> _query;
    private TIn1 Param1;
    private TIn2 Param2;
    private TIn3 Param3;
    private TIn4 Param4;
    /// <summary>
    /// Version counter for the arguments. Enumerators compare it with their own copy to detect a
    /// call to SetParameters during enumeration.
    /// </summary>
    private int _argsChanged;
    private bool _isFree;
    private int _enumeratorCounter;

    private void CheckParamType<TParam>(int index)
    {
        _ = _queryExp.Parameters.Count;
    }

    public QueryResult(LambdaExpression queryExp)
    {
        _queryExp = queryExp;

        CheckParamType<TIn1>(0);
        CheckParamType<TIn2>(1);
        CheckParamType<TIn3>(2);
        CheckParamType<TIn4>(3);

        var thisExpr = Expression.Constant(this);
        // Parameters that do not belong to the query lambda, such as those of inner lambdas, give
        // index -1 and are left alone. The query's second parameter, at index 1, becomes a read of
        // field Param2.
        var e = queryExp.Body.Replace(exp => exp.NodeType == ExpressionType.Parameter, p =>
        {
            var idx = _queryExp.Parameters.IndexOf(p as ParameterExpression);
            return idx == -1 ? p : Expression.Field(thisExpr, string.Concat("Param", (idx + 1).ToString()));
        });

        _query = e.Eval<IEnumerable<TOut>>();
    }

    public void SetParameters(TIn1 arg1, TIn2 arg2, TIn3 arg3, TIn4 arg4)
    {
        Param1 = arg1;
        Param2 = arg2;
        Param3 = arg3;
        Param4 = arg4;
        _argsChanged++;
    }

    #region IChangeNotifier implementation

    public event EventHandler Changed;

    private void RaiseIsFreeChanged()
    {
        var ns = Changed;
        if (ns != null)
        {
            ns(this, EventArgs.Empty);
        }
    }

    bool IChangeNotifier.IsActive
    {
        get
        {
            return _isFree;
        }
    }

    private void SetIsFree(bool value)
    {
        if (_isFree == value)
        {
            return;
        }
        _isFree = value;
        RaiseIsFreeChanged();
    }

    /// <summary>
    /// With two enumerators open, the counter is 2. Closing one leaves 1 and the flag stays false;
    /// closing the other reaches 0, sets the flag and raises Changed once.
    /// </summary>
    private void UpdateIsFree(int delta)
    {
        _enumeratorCounter += delta;
        SetIsFree(_enumeratorCounter == 0);
    }

    #endregion

    private class QueryEnumerator : IEnumerator<TOut>
    {
        readonly QueryResult<TIn1, TIn2, TIn3, TIn4, TOut> _queryWrapper;
        readonly IEnumerator<TOut> _queryEnum;

        bool _isDisposed;
        int _version;

        public QueryEnumerator(QueryResult<TIn1, TIn2, TIn3, TIn4, TOut> queryWrapper, IEnumerator<TOut> queryEnum)
        {
            _queryWrapper = queryWrapper;
            _queryEnum = queryEnum;
            _version = queryWrapper._argsChanged;
        }

        /// <summary>
        /// The flag keeps the counter from being decremented twice when MoveNext has already
        /// reached the end and Dispose is then called.
        /// </summary>
        private void SafeDispose()
        {
            if (!_isDisposed)
            {
                _queryWrapper.UpdateIsFree(-1);
            }
            _isDisposed = true;
        }

        public void Dispose()
        {
            _queryEnum.Dispose();
            SafeDispose();
        }

        public bool MoveNext()
        {
            // Any SetParameters call after this enumerator started makes the next step throw.
            if (_version != _queryWrapper._argsChanged)
            {
                throw new InvalidOperationException(EMCommon.ParametrizedQuery_ArgsChanged);
            }
            bool result = _queryEnum.MoveNext();
            if (!result)
            {
                SafeDispose();
            }
            return result;
        }

        public void Reset()
        {
            _queryEnum.Reset();

            // enumeration had ended, so count this enumerator again
            if (_isDisposed)
            {
                _queryWrapper.UpdateIsFree(1);
                _isDisposed = false;
            }
            // Takes the current version again, so arguments changed before Reset are accepted.
            _version = _queryWrapper._argsChanged;
        }

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }

        public TOut Current
        {
            get { return _queryEnum.Current; }
        }
    }

    public IEnumerator<TOut> GetEnumerator()
    {
        // The counter goes up before the enumerator exists; the decrement comes from that
        // enumerator's end or disposal.
        UpdateIsFree(1);
        return new QueryEnumerator(this, _query.GetEnumerator());
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    // indexes

    public ScannerCollection<TOut> Indexes
    {
        get
        {
            var idx = _query as IIndexedSource<TOut>;
            // Exposes the underlying query's indexes when it has them, otherwise an empty
            // collection.
            return idx != null ? idx.Indexes : ScannerCollection<TOut>.Empty;
        }
    }
}
