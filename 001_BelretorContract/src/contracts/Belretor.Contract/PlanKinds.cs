namespace Belretor.Domain;

/// <summary>Tier the user picked at registration.</summary>
public enum PlanKind { Trial = 0, Base = 1, Indie = 2, Pro = 3 }
