namespace MerkezKontrol.Shared.Models;

/// <summary>Ajan bağlantı durumu; sayısal değerler veritabanında (agents.status) saklanır: 0 çevrimdışı, 1 çevrimiçi.</summary>
public enum AgentStatus { Offline = 0, Online = 1, Busy = 2, InSession = 3 }

/// <summary>Keşfedilen bilgisayarda ajanın kurulum durumu.</summary>
public enum AgentInstallStatus { NotInstalled, Pending, Installing, Installed, Connected, Failed }

/// <summary>Web engel kalemi türü: düz alan adı, alan adı + yol, joker alan adı.</summary>
public enum WebFilterPatternKind { Domain, Url, HostWildcard }

public enum FileTransferDirection { Upload, Download }
