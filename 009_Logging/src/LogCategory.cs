/*
 * Represents log categories as upper-cased names, groups them, and falls back to a DEFAULT
 * category whenever none is given. LogCategory normalizes case so that equality and lookups ignore
 * case. LogCategoryContainer answers exact and substring queries over a list, and
 * LogCategoryAttribute lets a class, constructor, method or property declare its categories.
 */
namespace Logging {

using System;
using System.Collections.Generic;

public class LogCategory : ILogCategory {
    string _category;

    public string Category {
        get { return _category; }
    } // Category;

    /// <summary>
    /// Null or empty names throw ArgumentNullException. Names are stored upper-case, so "net" and
    /// "NET" become the same category.
    /// </summary>
    public LogCategory(string category) {
        if (string.IsNullOrEmpty(category)) {
            throw new ArgumentNullException();
        }

        _category = category.ToUpper();
    } // ctor();

    // Equal names are one category, so Distinct over categories drops duplicates.
    public override bool Equals(object obj) {
        LogCategory other = obj as LogCategory;
        return other != null && other._category == _category;
    } // Equals();

    /// <summary>
    /// Hashes the upper-cased name, consistent with Equals.
    /// </summary>
    public override int GetHashCode() {
        return _category.GetHashCode();
    } // GetHashCode();
} // class LogCategory;

/// <summary>
/// Container class for log categories.
/// </summary>
public class LogCategoryContainer :
    IContainer<ILogCategory, string> {
    
    public const string DefaultCategory = "DEFAULT";
    
    List<ILogCategory> _innerList;

    /// <summary>
    /// Upper-cases the pattern and checks whether any category name contains it; names built by
    /// LogCategory are already upper-case, so "err" matches "NETWORK_ERROR". A null or empty
    /// pattern matches nothing.
    /// </summary>
    public bool ContainsMatch(string pattern) {
        bool result = false;

        if (!string.IsNullOrEmpty(pattern)) {
            result = _innerList.Exists(c => c.Category.Contains(pattern.ToUpper()));
        }

        return result;
    }

    public bool ContainsExact(string exact_match) {
        bool result = false;

        if (!string.IsNullOrEmpty(exact_match)) {
            result = _innerList.Exists(c => c.Category == exact_match.ToUpper());
        }

        return result;
    }

    public IEnumerator<ILogCategory> GetEnumerator() {
        return _innerList.GetEnumerator();
    } // GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        return _innerList.GetEnumerator();
    }

    /// <summary>
    /// A null or empty sequence yields only DEFAULT. A null or empty item throws from LogCategory,
    /// and duplicate names are kept.
    /// </summary>
    public LogCategoryContainer(IEnumerable<string> categories) {
        _innerList = new List<ILogCategory>();

        if (categories == null) {
            _innerList.Add(new LogCategory(DefaultCategory));
            return;
        }

        ILogCategory logCategory;
        foreach (string cat in categories) {
            logCategory = new LogCategory(cat);   
            _innerList.Add(logCategory);
        } // foreach;

        if (_innerList.Count == 0) {
            _innerList.Add(new LogCategory(DefaultCategory));
        }
    } // ctor();

    /// <summary>
    /// Adds the given objects as they are, without upper-casing; a null or empty sequence yields
    /// only DEFAULT.
    /// </summary>
    public LogCategoryContainer(IEnumerable<ILogCategory> categories) {
        _innerList = new List<ILogCategory>();

        if (categories == null) {
            _innerList.Add(new LogCategory(DefaultCategory));
            return;
        }

        foreach (ILogCategory cat in categories) {
            _innerList.Add(cat);
        } // foreach;

        if (_innerList.Count == 0) {
            _innerList.Add(new LogCategory(DefaultCategory));
        }

    } // ctor(); 
} // class LogCategoryContainer;

[AttributeUsage(AttributeTargets.Class |
                AttributeTargets.Constructor |
                AttributeTargets.Method |
                AttributeTargets.Property,
                Inherited = false, AllowMultiple = false)]
public class LogCategoryAttribute : Attribute {
    string[] _logCategories;

    public string[] LogCategories {
        get { return _logCategories; }
    } // LogCategories;

    /// <summary>
    /// No arguments or a null array give DEFAULT; otherwise the given array is stored as it is,
    /// without copying or upper-casing.
    /// </summary>
    public LogCategoryAttribute(params string[] categories) {
		if (categories == null || categories.Length == 0) {
            _logCategories = new[] { LogCategoryContainer.DefaultCategory };
			return;
        }
		_logCategories = categories;
    } // ctor();
} // class LogCategoryAttribute;

} // namespace;
