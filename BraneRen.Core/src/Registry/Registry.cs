/*
 * Keeps one item per key, with the key taken from each item through the subclass's GetId. Register
 * either inserts a new item or replaces an existing one, and it calls a virtual hook before
 * overwriting. Lookups, counting and enumeration all read the same dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BraneRen.Core.Registry;

/// <summary>
/// 通用注册表基类，提供 Key → 实例 映射。
/// </summary>
public abstract class Registry<T> : IReadOnlyCollection<T> where T : class
{
    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so "Foo" and "foo" name the same entry, and
    /// registering the second one replaces the first.
    /// </summary>
    private readonly Dictionary<string, T> _items = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>返回注册项的唯一键。</summary>
    protected abstract string GetId(T item);

    /// <summary>
    /// 注册一个注册项（已有则替换）。
    /// </summary>
    /// <returns>true=新注册；false=已存在（已被替换）。</returns>
    public bool Register(T item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var id = GetId(item);

        if (_items.TryGetValue(id, out var existing))
        {
            // The hook runs before the overwrite, so an override still receives the old instance
            // next to its replacement.
            OnDuplicateRegistration(id, existing, item);
            _items[id] = item;
            return false;
        }

        _items[id] = item;
        return true;
    }

    /// <summary>重复注册时的回调。子类可覆写来输出日志等。</summary>
    protected virtual void OnDuplicateRegistration(string id, T existing, T replacement) { }

    /// <summary>根据 ID 获取注册项。</summary>
    public T? GetById(string id)
    {
        // An unknown id gives null instead of throwing.
        _items.TryGetValue(id, out var item);
        return item;
    }

    /// <summary>取得所有已注册项。</summary>
    public IReadOnlyList<T> GetAll() => _items.Values.ToList().AsReadOnly();

    // ── IReadOnlyCollection ──
    public int Count => _items.Count;
    public IEnumerator<T> GetEnumerator() => _items.Values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
