namespace BriveTra.Infrastructure.WebSocket.Handlers;

/// <summary>Position event type (New / Update / Close).</summary>
public enum PositionEventType
{
    /// <summary>New position opened or delivered as an entity event.</summary>
    New,

    /// <summary>Existing position changed.</summary>
    Update,

    /// <summary>Position closed message.</summary>
    Close
}

/// <summary>Order event type (Market / Pending / SL-TP where applicable).</summary>
public enum OrderEventType
{
    /// <summary>New order.</summary>
    New,

    /// <summary>Modified order.</summary>
    Update,

    /// <summary>Deleted / closed-removed order.</summary>
    Delete
}

/// <summary>Alert event type.</summary>
public enum AlertEventType
{
    /// <summary>New alert.</summary>
    New,

    /// <summary>Alert updated.</summary>
    Update,

    /// <summary>Alert deleted.</summary>
    Delete
}

/// <summary>Mail event type.</summary>
public enum MailEventType
{
    /// <summary>New mail.</summary>
    New,

    /// <summary>Mail deleted.</summary>
    Delete
}

/// <summary>Symbol event type.</summary>
public enum SymbolEventType
{
    /// <summary>New symbol.</summary>
    New,

    /// <summary>Symbol updated.</summary>
    Update,

    /// <summary>Symbol deleted.</summary>
    Delete
}

/// <summary>Symbol parameters event type.</summary>
public enum SymbolParametersEventType
{
    /// <summary>Single parameters update.</summary>
    Update,

    /// <summary>Full parameters refresh event.</summary>
    AllChanged
}
