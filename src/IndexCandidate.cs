/*
 * Holds the result of looking for an index that can answer an expression: the scanner factory, the
 * index definition, the items the index covers, and the registry that owns the index. The default
 * value (Empty) has no scanner factory, which is what IsEmpty tests, and its KeyType falls back to
 * object. When the candidate is marked temporary, Release removes its definition from the
 * registry.
 */
using System;
using System.Collections.Generic;
using C1.LiveLinq.Indexing;
using C1.LiveLinq.Indexing.Search;

internal struct IndexCandidate<T> {
    public readonly Func<IIndexScanner<T>> scannerFactory;
    public readonly IndexDefinition<T> definition;
    public readonly IEnumerable<T> items;
    public readonly bool isTemporary;
    public readonly IIndexRemover<T> indexes;
    public static IndexCandidate<T> Empty = default(IndexCandidate<T>);
    public Type KeyType {
        get {
            if (IsEmpty) {
                return typeof(object);
            } else {
                return definition.KeyType;
            }
        }
    }
    public IndexCandidate(Func<IIndexScanner<T>> factory, IndexDefinition<T> meta, IEnumerable<T> values,
                          bool unregister, IIndexRemover<T> registry) {
        definition = meta;
        scannerFactory = factory;
        this.indexes = registry;
        this.isTemporary = unregister;
        this.items = values;
    }
    public void Release() {
        if (isTemporary) {
            indexes.Remove(definition);
        }
    }
    public bool IsEmpty {
        get {
            return scannerFactory == null;
        }
    }
}
