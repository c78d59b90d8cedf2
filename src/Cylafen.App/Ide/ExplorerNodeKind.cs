/*
 * The six node kinds an explorer node can be, project down to component.
 */
namespace Cylafen.App.Ide;

public enum ExplorerNodeKind { Project, Folder, Entity, Relationship, Screen, Component }
