/*
 * Enumerations for action kinds, access policies, cell materials, overlay roles and quarry
 * planning methods.
 */
namespace QuarryGuide.Core;

public enum ActionKind { Mine, Collect }
public enum AccessPolicy { Connected, Manual }
public enum Material { Unknown, Air, Rock, Obstacle, Loose }
public enum OverlayRole { Keep, Mine, Collect, Deferred }
public enum QuarryMethod { Automatic, Checkerboard, Benches, Diagonal }
