namespace EtikettenDruck
{
    /// <summary>
    /// The field of a filter rule. The order must match FilterRule.FieldNames, because FilterRow
    /// casts the list index straight to the enum.
    /// </summary>
    public enum FilterField
    {
        Name,
        FirstName,
        LastName,
        Company,
        Department,
        JobTitle,
        Street,
        PostalCode,
        City,
        State,
        Country,
        Category,
        Notes
    }

    /// <summary>The comparison of a filter rule, in the order of FilterRule.OpNames.</summary>
    public enum FilterOp
    {
        Contains,
        NotContains,
        Equals,
        NotEquals,
        StartsWith,
        Between,
        IsEmpty,
        IsNotEmpty
    }
}
