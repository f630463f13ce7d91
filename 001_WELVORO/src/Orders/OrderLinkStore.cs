/*
 * Keeps a persistent map from numeric order IDs to Alpaca order IDs, and the lineage that ties
 * each entry order to its protective orders, its replacements and the close orders that reduce it.
 * Public methods work under _sync and load the JSON snapshot on first use. Methods that change
 * state update the in-memory dictionaries and then rewrite the whole snapshot through a temp file.
 * Order records are merged through UpsertOrder, so a later call with partial information never
 * erases earlier values, and fills only grow. When a close order finishes, its fill is spread back
 * over entries oldest first, and the order table is pruned past a fixed size while referenced
 * orders are kept.
 */
namespace Orders;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Tracks Alpaca order lineage under WELVORO's numeric order IDs.
/// </summary>
internal sealed class OrderLinkStore
{

 /// <summary>
 /// Version number written into each saved snapshot.
 /// </summary>
 private const int SnapshotVersion = 1;
 /// <summary>
 /// Threshold above which Prune drops old, unreferenced order records; entries, follow-ups and
 /// symbol closes are not pruned.
 /// </summary>
 private const int MaxOrderCount = 8192;

 private readonly string _filePath;
 /// <summary>
 /// Entry lineage keyed by the entry's numeric order ID; each link carries its protection IDs,
 /// close IDs and the volume each close order is meant to take from it.
 /// </summary>
 private readonly Dictionary<long, BracketOrder> _entries = [];
 /// <summary>
 /// Every known order keyed by numeric ID; Load, UpsertOrder and Prune keep _orderIdsByAlpacaId in
 /// step with it as a reverse index.
 /// </summary>
 private readonly Dictionary<long, OrderRecord> _orders = [];
 /// <summary>
 /// Case-insensitive, so Alpaca IDs that differ only in letter case resolve to the same numeric
 /// order.
 /// </summary>
 private readonly Dictionary<string, long> _orderIdsByAlpacaId = new(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Pending close-order follow-ups keyed by close order ID, changed only by RecordCloseOrder and
 /// RemoveCloseOrder.
 /// </summary>
 private readonly Dictionary<long, CloseOrderRecord> _followUps = [];
 /// <summary>
 /// Close orders issued per symbol, counted as lineage in GetUnlinkedOrderIds; on disk the symbol
 /// IDs are string keys.
 /// </summary>
 private readonly Dictionary<long, HashSet<long>> _symbolCloses = [];
 /// <summary>
 /// Guards all dictionaries; Load locks again when reached from EnsureLoaded inside a held lock,
 /// which works because a C# lock is reentrant on the same thread.
 /// </summary>
 private readonly object _sync = new();
 /// <summary>
 /// Set before the file is read, so a missing, empty or unreadable file is tried only once and the
 /// store then runs from memory.
 /// </summary>
 private bool _loaded;

 /// <summary>
 /// A blank path turns persistence off: Load keeps empty state and Save returns at once.
 /// </summary>
 public OrderLinkStore(string filePath)
  => _filePath = string.IsNullOrWhiteSpace(filePath) ? null : filePath;

 public void Load()
 {
  lock (_sync)
  {
   if (_loaded)
    return;
   _loaded = true;

   if (_filePath == null || !File.Exists(_filePath))
    return;

   try
   {
    var json = File.ReadAllText(_filePath);
    // An empty or whitespace-only file leaves the store empty without treating it as corrupt.
    if (string.IsNullOrWhiteSpace(json))
     return;

    var snapshot = JsonSerializer.Deserialize<TradeStateSnapshot>(json, AlpacaOrderJsonContext.Default.AlpacaOrderLinkStoreSnapshot);
    if (snapshot == null)
     return;

    _entries.Clear();
    _orders.Clear();
    _orderIdsByAlpacaId.Clear();
    _followUps.Clear();
    _symbolCloses.Clear();

    // Arrays missing from the JSON count as empty; a duplicate ID in the file keeps the last
    // record read.
    var links = snapshot.Links ?? [];
    for (var i = 0; i < links.Length; i++)
    {
     var link = links [ i ];
     _entries [ link.EntryOrderId ] = link;
    }

    var orders = snapshot.Orders ?? [];
    for (var i = 0; i < orders.Length; i++)
    {
     var order = orders [ i ];
     _orders [ order.NumericOrderId ] = order;

     // Orders without an Alpaca ID are stored but not reverse-indexed.
     if (string.IsNullOrWhiteSpace(order.AlpacaOrderId))
      continue;

     _orderIdsByAlpacaId [ order.AlpacaOrderId ] = order.NumericOrderId;
    }

    var followUps = snapshot.PendingFollowUps ?? [];
    for (var i = 0; i < followUps.Length; i++)
    {
     var followUp = followUps [ i ];
     _followUps [ followUp.CloseOrderId ] = followUp;
    }

    if (snapshot.SymbolCloses == null)
     return;

    foreach (var pair in snapshot.SymbolCloses)
    {
     // JSON object keys are strings, so symbol IDs are parsed back and non-numeric keys are
     // skipped; a null ID list throws and sends the whole load to the catch below.
     if (!long.TryParse(pair.Key, out var symbolId))
      continue;

     var trades = pair.Value;

     var set = new HashSet<long>();
     for (var j = 0; j < trades.Length; j++)
      set.Add(trades [ j ]);

     _symbolCloses [ symbolId ] = set;
    }
   }
   catch
   {
    // A partial load is discarded, and the unreadable file is kept aside so a later save cannot
    // replace its only copy.
    _entries.Clear();
    _orders.Clear();
    _orderIdsByAlpacaId.Clear();
    _followUps.Clear();
    _symbolCloses.Clear();

    try
    {
     File.Copy(_filePath, _filePath + ".corrupt." + DateTime.UtcNow.Ticks, false);
    }
    catch
    {
    }

    return;
   }
  }
 }

 /// <summary>
 /// Creates or refreshes an entry link and its order record, then saves; non-positive order or
 /// symbol IDs are ignored. For a known entry, blank text keeps the stored values, symbol ID and
 /// side are always overwritten, and the protection and close lists are left alone.
 /// </summary>
 public void RecordEntry(long numericOrderId, string alpacaOrderId, long symbolId, string symbol, int side, string label, string comment)
 {
  if (numericOrderId <= 0 || symbolId <= 0)
   return;

  lock (_sync)
  {
   EnsureLoaded();

   var now = DateTime.UtcNow.Ticks;

   if (!_entries.TryGetValue(numericOrderId, out var existing))
   {

    // New link starts with empty protection and close lists and no close allocations.
    _entries [ numericOrderId ] = new BracketOrder(
     numericOrderId,
     alpacaOrderId,
     symbolId,
     symbol,
     side,
     label,
     comment,
     [ ],
     [ ],
     now,
     null );
   }
   else
   {
    _entries [ numericOrderId ] = existing with {
     EntryAlpacaOrderId = !string.IsNullOrWhiteSpace(alpacaOrderId) ? alpacaOrderId : existing.EntryAlpacaOrderId,
     SymbolId = symbolId,
     Symbol = !string.IsNullOrWhiteSpace(symbol) ? symbol : existing.Symbol,
     Side = side,
     Label = !string.IsNullOrWhiteSpace(label) ? label : existing.Label,
     Comment = !string.IsNullOrWhiteSpace(comment) ? comment : existing.Comment,};
   }

   // Recorded as neither closing nor protective and with no fill; UpsertOrder keeps any fill or
   // flags an earlier record already has.
   UpsertOrder(new OrderRecord(
    numericOrderId,
    alpacaOrderId,
    symbolId,
    symbol,
    null,
    null,
    null,
    null,
    label,
    comment,
    false,
    false,
    now,
    null,
    0m,
    false ) );

   Save();
  }
 }

 /// <summary>
 /// Attaches a protective order to its entry and builds the entry link from the arguments if it is
 /// not known yet. The stored entry Alpaca ID wins over the argument, while a non-blank label or
 /// comment replaces the entry's. Adding the same protection ID twice leaves the list unchanged.
 /// </summary>
 public void AddProtectionOrder(
  long entryOrderId,
  string entryAlpacaOrderId,
  long symbolId,
  string symbol,
  int side,
  long protectionOrderId,
  string protectionAlpacaOrderId,
  string parentAlpacaOrderId,
  string label,
  string comment,
  string? ocoGroupKey = null )
 {
  if (entryOrderId <= 0 || protectionOrderId <= 0)
   return;

  lock (_sync)
  {
   EnsureLoaded();

   var now = DateTime.UtcNow.Ticks;

   if (!_entries.TryGetValue(entryOrderId, out var link))
   {

    link = new BracketOrder(
     entryOrderId,
     entryAlpacaOrderId,
     symbolId,
     symbol,
     side,
     label,
     comment,
     [ ],
     [ ],
     now,
     null );
   }

   var prior = link.ProtectionOrderIds;
   string protLabel;
   if (string.IsNullOrWhiteSpace(label))
    protLabel = link.Label;
   else
    protLabel = label;

   string protComment;
   if (string.IsNullOrWhiteSpace(comment))
    protComment = link.Comment;
   else
    protComment = comment;

   long[] protectionOrderIds = prior.Contains(protectionOrderId)
    ? prior
    : [ .. prior, protectionOrderId ];

   _entries [ entryOrderId ] = link with {
    EntryAlpacaOrderId = !string.IsNullOrWhiteSpace(link.EntryAlpacaOrderId) ? link.EntryAlpacaOrderId : entryAlpacaOrderId,
    Label = protLabel,
    Comment = protComment,
    ProtectionOrderIds = protectionOrderIds };

   // The protective order is linked to the entry and flagged as both closing and protective; with
   // a blank OCO key it falls back to the parent Alpaca ID.
   UpsertOrder(new OrderRecord(
    protectionOrderId,
    protectionAlpacaOrderId,
    symbolId,
    symbol,
    parentAlpacaOrderId,
    entryOrderId,
    null,
    null,
    protLabel,
    protComment,
    true,
    true,
    now,
    !string.IsNullOrWhiteSpace(ocoGroupKey) ? ocoGroupKey : parentAlpacaOrderId,
    0m,
    false ) );

   Save();
  }
 }

 /// <summary>
 /// Records a protective order without touching any entry link; an Alpaca ID is required so the
 /// reverse index always gets a key.
 /// </summary>
 public void RecordProtectionOrder(
  long numericOrderId,
  string alpacaOrderId,
  long symbolId,
  string symbol,
  string parentAlpacaOrderId,
  string ocoGroupKey,
  string label,
  string comment )
 {
  if (numericOrderId <= 0 || string.IsNullOrWhiteSpace(alpacaOrderId))
   return;

  lock (_sync)
  {
   EnsureLoaded();

   var now = DateTime.UtcNow.Ticks;

   UpsertOrder(new OrderRecord(
    numericOrderId,
    alpacaOrderId,
    symbolId,
    symbol,
    parentAlpacaOrderId,
    null,
    null,
    null,
    label,
    comment,
    true,
    true,
    now,
    !string.IsNullOrWhiteSpace(ocoGroupKey) ? ocoGroupKey : parentAlpacaOrderId,
    0m,
    false ) );

   Save();
  }
 }

 /// <summary>
 /// Marks an order as replaced and terminal and records its successor, which inherits symbol,
 /// label, comment, parent and OCO key. Returns false on non-positive IDs, a blank successor Alpaca
 /// ID, or an old order that is neither recorded nor found in any entry's protection list.
 /// </summary>
 public bool ReplaceOrder(
  long numericOrderId,
  long replacedByNumericOrderId,
  string replacedByAlpacaOrderId,
  string? parentAlpacaOrderId = null )
 {
  if (numericOrderId <= 0 || replacedByNumericOrderId <= 0 || string.IsNullOrWhiteSpace(replacedByAlpacaOrderId))
   return false;

  lock (_sync)
  {
   EnsureLoaded();

   _orders.TryGetValue(numericOrderId, out var prior);
   // hasEntry means the old order is a protection of a stored entry; the entry's symbol, label and
   // comment then take priority over the old record's.
   var hasEntry = FindEntryOrderId(numericOrderId, out var entryOrderId)
    && _entries.ContainsKey(entryOrderId);

   if (prior == null && !hasEntry)
    return false;

   var now = DateTime.UtcNow.Ticks;

   if (prior != null)
   {
    _orders [ numericOrderId ] = prior with {
     ReplacedByAlpacaOrderId = replacedByAlpacaOrderId,
     IsTerminal = true,
     UpdatedTicks = now };
   }

   // prior is non-null whenever hasEntry is false because of the early return above.
   var symbolId = hasEntry ? _entries [ entryOrderId ].SymbolId : prior!.SymbolId;
   var symbol = hasEntry ? _entries [ entryOrderId ].Symbol : prior!.Symbol;
   var label = hasEntry
    ? _entries [ entryOrderId ].Label ?? prior?.Label
    : prior?.Label;
   var comment = hasEntry
    ? _entries [ entryOrderId ].Comment ?? prior?.Comment
    : prior?.Comment;
   var parent = !string.IsNullOrWhiteSpace(parentAlpacaOrderId) ? parentAlpacaOrderId : prior?.ParentAlpacaOrderId;
   // An existing OCO key is carried over so the successor stays in the same group; otherwise the
   // parent ID becomes the key.
   var ocoGroupKey = !string.IsNullOrWhiteSpace(prior?.OcoGroupKey) ? prior!.OcoGroupKey : parent;

   UpsertOrder(new OrderRecord(
    replacedByNumericOrderId,
    replacedByAlpacaOrderId,
    symbolId,
    symbol,
    parent,
    hasEntry ? entryOrderId : prior?.LinkedEntryOrderId,
    prior?.AlpacaOrderId,
    null,
    label,
    comment,
    true,
    true,
    now,
    ocoGroupKey,
    0m,
    false ) );

   // The successor is appended to the entry's protection list, and the replaced ID stays in it.
   if (hasEntry)
   {
    var entryLink = _entries [ entryOrderId ];
    long[] ids = entryLink.ProtectionOrderIds.Contains(replacedByNumericOrderId)
     ? entryLink.ProtectionOrderIds
     : [ .. entryLink.ProtectionOrderIds, replacedByNumericOrderId ];

    _entries [ entryOrderId ] = entryLink with {
     ProtectionOrderIds = ids };
   }

   Save();
   return true;
  }
 }

 /// <summary>
 /// Moves an entry's lineage to a replacement entry order. If the replacement has no link yet, it
 /// copies the old one with empty close lists; otherwise protection IDs are merged without
 /// duplicates and the replacement's own label and comment win. The old link stays in _entries.
 /// </summary>
 public bool RelinkEntry(
  long entryOrderId,
  long replacementOrderId,
  string replacementAlpacaOrderId )
 {
  if (entryOrderId <= 0 || replacementOrderId <= 0 || string.IsNullOrWhiteSpace(replacementAlpacaOrderId))
   return false;

  lock (_sync)
  {
   EnsureLoaded();

   if (!_entries.TryGetValue(entryOrderId, out var prior))
    return false;

   var now = DateTime.UtcNow.Ticks;
   _orders.TryGetValue(entryOrderId, out var priorOrder);

   if (!_entries.TryGetValue(replacementOrderId, out var existing))
   {
    // Close IDs and allocations are not carried over, so closes recorded against the old entry
    // remain there.
    _entries [ replacementOrderId ] = prior with {
     EntryOrderId = replacementOrderId,
     EntryAlpacaOrderId = replacementAlpacaOrderId,
     CloseOrderIds = [ ],
     CloseAllocations = null };
   }
   else
   {
    var protectionOrderIds = existing.ProtectionOrderIds.Concat(prior.ProtectionOrderIds).Distinct().ToArray();
    _entries [ replacementOrderId ] = existing with {
     EntryAlpacaOrderId = replacementAlpacaOrderId,
     Label = !string.IsNullOrWhiteSpace(existing.Label) ? existing.Label : prior.Label,
     Comment = !string.IsNullOrWhiteSpace(existing.Comment) ? existing.Comment : prior.Comment,
     ProtectionOrderIds = protectionOrderIds };
   }

   if (priorOrder != null)
   {
    _orders [ entryOrderId ] = priorOrder with {
     ReplacedByAlpacaOrderId = replacementAlpacaOrderId,
     IsTerminal = true,
     UpdatedTicks = now };
   }

   UpsertOrder(new OrderRecord(
    replacementOrderId,
    replacementAlpacaOrderId,
    prior.SymbolId,
    prior.Symbol,
    null,
    replacementOrderId,
    prior.EntryAlpacaOrderId,
    null,
    prior.Label,
    prior.Comment,
    false,
    false,
    now,
    null,
    0m,
    false ) );

   // Each protective order of the old entry is pointed at the replacement. Parent and OCO key are
   // rewritten only where they equal the old entry's Alpaca ID, ignoring case, so keys tied to
   // other groups survive.
   var protection = prior.ProtectionOrderIds;
   for (var i = 0; i < protection.Length; i++)
   {
    var protectionOrderId = protection [ i ];
    if (!_orders.TryGetValue(protectionOrderId, out var order))
     continue;

    _orders [ protectionOrderId ] = order with {
     LinkedEntryOrderId = replacementOrderId,
     ParentAlpacaOrderId = string.Equals(order.ParentAlpacaOrderId, prior.EntryAlpacaOrderId, StringComparison.OrdinalIgnoreCase)
      ? replacementAlpacaOrderId
      : order.ParentAlpacaOrderId,
     OcoGroupKey = string.Equals(order.OcoGroupKey, prior.EntryAlpacaOrderId, StringComparison.OrdinalIgnoreCase)
      ? replacementAlpacaOrderId
      : order.OcoGroupKey,
     UpdatedTicks = now };
   }

   Save();

   return true;
  }
 }

 /// <summary>
 /// Merges a fill report: quantity only grows, negative input counts as zero, and the terminal flag
 /// never clears. Nothing is saved when neither value changes, for example a repeated report of 10
 /// on an order already at 10.
 /// </summary>
 public void ApplyFill(long numericOrderId, decimal filledQuantity, bool isTerminal)
 {
  if (numericOrderId <= 0)
   return;

  lock (_sync)
  {
   EnsureLoaded();

   if (!_orders.TryGetValue(numericOrderId, out var existing))
    return;

   var mergedFilled = Math.Max(existing.FilledQuantity, Math.Max(0m, filledQuantity));
   var mergedTerminal = existing.IsTerminal || isTerminal;

   if (mergedFilled == existing.FilledQuantity && mergedTerminal == existing.IsTerminal)
    return;

   _orders [ numericOrderId ] = existing with {
    FilledQuantity = mergedFilled,
    IsTerminal = mergedTerminal,
    UpdatedTicks = DateTime.UtcNow.Ticks };

   // When a non-protective close order ends, its fill is spread over the allocations that name it,
   // oldest entry first, with each capped at what is left. With a fill of 5 and allocations of 3
   // then 4, the first keeps 3, the second is cut to 2, and a third would get 0 and be removed.
   if (mergedTerminal && existing.IsClosingOrder && !existing.IsProtectiveOrder)
   {
    var remaining = mergedFilled;
    var entryOrderIds = _entries.Values
     .OrderBy(x => x.CreatedTicks)
     .ThenBy(x => x.EntryOrderId)
     .Select(x => x.EntryOrderId)
     .ToArray();

    for (var i = 0; i < entryOrderIds.Length; i++)
    {
     var entryOrderId = entryOrderIds [ i ];
     var link = _entries [ entryOrderId ];
     if (link.CloseAllocations is not { Length: > 0 })
      continue;

     var index = Array.FindIndex(link.CloseAllocations, x => x.CloseOrderId == numericOrderId);
     if (index < 0)
      continue;

     var volume = Math.Min(link.CloseAllocations [ index ].Volume, remaining);
     remaining = Math.Max(0m, remaining - volume);

     var allocations = link.CloseAllocations.ToList();
     if (volume > 0m)
      allocations [ index ] = new CloseAllocation(numericOrderId, volume);
     else
      allocations.RemoveAt(index);

     _entries [ entryOrderId ] = link with {
      CloseAllocations = allocations.ToArray() };
    }
   }

   Save();
  }
 }

 /// <summary>
 /// Unknown or non-positive IDs read as zero fill.
 /// </summary>
 public decimal GetFilledQuantity(long numericOrderId)
 {
  if (numericOrderId <= 0)
   return 0m;

  lock (_sync)
  {
   EnsureLoaded();
   return _orders.TryGetValue(numericOrderId, out var existing)
    ? existing.FilledQuantity
    : 0m;
  }
 }

 /// <summary>
 /// Records a close order under its symbol and notes how much of each listed entry it is meant to
 /// close; entries not in _entries are skipped. A positive amount adds or replaces this close
 /// order's allocation. A zero or negative amount leaves the allocations as they were, but the
 /// close ID is still added.
 /// </summary>
 public void RecordCloseAllocations(
  long numericOrderId,
  string alpacaOrderId,
  long symbolId,
  string symbol,
  string label,
  string comment,
  IReadOnlyList<(long EntryOrderId, decimal Volume)> allocations)
 {
  if (numericOrderId <= 0)
   return;

  lock (_sync)
  {
   EnsureLoaded();

   var now = DateTime.UtcNow.Ticks;

   if (symbolId > 0)
   {
    if (!_symbolCloses.TryGetValue(symbolId, out var existing))
    {

     existing = [ ];
     _symbolCloses [ symbolId ] = existing;
    }

    existing.Add(numericOrderId);
   }

   for (var i = 0; i < allocations.Count; i++)
   {

    var (entryOrderId, amount) = allocations [ i ];
    if (!_entries.TryGetValue(entryOrderId, out var entryLink))
     continue;

    var close = entryLink.CloseOrderIds ?? [ ];
    if (!close.Contains(numericOrderId))
    {
     // Arrays cannot grow, so a copy one longer is made with the new ID at the end.
     var grown = new long[close.Length + 1];
     Array.Copy(close, grown, close.Length);
     grown [ close.Length ] = numericOrderId;
     close = grown;
    }

    var matches = entryLink.CloseAllocations?.ToList() ?? [ ];
    var matchIndex = matches.FindIndex(x => x.CloseOrderId == numericOrderId);
    if (amount > 0m)
    {
     if (matchIndex >= 0)
      matches [ matchIndex ] = new CloseAllocation(numericOrderId, amount);
     else
      matches.Add(new CloseAllocation(numericOrderId, amount));
    }

    _entries [ entryOrderId ] = entryLink with {
     CloseOrderIds = close,
     CloseAllocations = matches.ToArray() };
   }

   // The close order links to an entry only when exactly one allocation is given. It is flagged
   // closing but not protective, which is the case ApplyFill checks before spreading fills.
   UpsertOrder(new OrderRecord(
    numericOrderId,
    alpacaOrderId,
    symbolId,
    symbol,
    null,
    allocations.Count == 1 ? allocations [ 0 ].EntryOrderId : null,
    null,
    null,
    label,
    comment,
    true,
    false,
    now,
    null,
    0m,
    false) );

   Save();
  }
 }

 /// <summary>
 /// Adds a close order to the symbol's set and saves only if the ID was new.
 /// </summary>
 public void AddSymbolClose(long numericOrderId, long symbolId)
 {
  if (numericOrderId <= 0 || symbolId <= 0)
   return;

  lock (_sync)
  {
   EnsureLoaded();

   if (!_symbolCloses.TryGetValue(symbolId, out var set))
    _symbolCloses [ symbolId ] = set = [ ];

   if (set.Add(numericOrderId))
    Save();
  }
 }

 public bool TryGetEntry(long numericOrderId, out BracketOrder? link)
 {
  lock (_sync)
  {
   EnsureLoaded();
   return _entries.TryGetValue(numericOrderId, out link);
  }
 }

 /// <summary>
 /// Resolves a protective order to its entry; an entry order itself matches only if some entry
 /// lists it as protection.
 /// </summary>
 public bool TryGetEntryOrderId(long numericOrderId, out long entryOrderId)
 {
  lock (_sync)
  {
   EnsureLoaded();
   return FindEntryOrderId(numericOrderId, out entryOrderId);
  }
 }

 public bool TryGetOrder(long numericOrderId, out OrderRecord? order)
 {
  lock (_sync)
  {
   EnsureLoaded();
   return _orders.TryGetValue(numericOrderId, out order);
  }
 }

 /// <summary>
 /// The given ID is trimmed and matched ignoring case; blank input returns false without taking the
 /// lock.
 /// </summary>
 public bool TryGetOrderByAlpacaId(string alpacaOrderId, out OrderRecord? order)
 {
  if (string.IsNullOrWhiteSpace(alpacaOrderId))
  {
   order = null;
   return false;
  }

  lock (_sync)
  {
   EnsureLoaded();

   if (_orderIdsByAlpacaId.TryGetValue(alpacaOrderId.Trim(), out var numericOrderId)
    && _orders.TryGetValue(numericOrderId, out order))
    return true;
  }

  order = null;
  return false;
 }

 /// <summary>
 /// Returns a new list, oldest entry first, optionally filtered by side, so later changes to the
 /// store do not show in it.
 /// </summary>
 public IReadOnlyList<BracketOrder> GetEntries(long symbolId, int? side = null)
 {
  lock (_sync)
  {
   EnsureLoaded();

   return [ .. _entries.Values
    .Where(x => x.SymbolId == symbolId
     && (!side.HasValue || x.Side == side.Value))
    .OrderBy(x => x.CreatedTicks)
    .ThenBy(x => x.EntryOrderId) ];
  }
 }

 /// <summary>
 /// Returns a copy, so callers cannot change the stored array.
 /// </summary>
 public long[] GetProtectionOrderIds(long entryOrderId)
 {
  lock (_sync)
  {
   EnsureLoaded();
   return _entries.TryGetValue(entryOrderId, out var link)
    ? [ .. link.ProtectionOrderIds ]
    : [ ];
  }
 }

 public CloseAllocation[] GetCloseAllocations(long entryOrderId)
 {
  lock (_sync)
  {
   EnsureLoaded();
   return _entries.TryGetValue(entryOrderId, out var link)
    && link.CloseAllocations is { Length: > 0 }
    ? [ .. link.CloseAllocations ]
    : [ ];
  }
 }

 /// <summary>
 /// Returns those candidates that belong to the symbol's lineage: its recorded symbol closes, every
 /// close and protection ID on its entries, and any recorded order for it flagged protective or
 /// closing. Input order is kept and duplicates are dropped, so candidates 7, 9, 7 with only 7 in
 /// the lineage give 7.
 /// </summary>
 public IReadOnlyCollection<long> GetUnlinkedOrderIds(long symbolId, IReadOnlyList<long> potentialOrderIds)
 {
  if (potentialOrderIds.Count == 0)
   return [ ];

  lock (_sync)
  {
   EnsureLoaded();

   var lineage = new HashSet<long>();
   if (_symbolCloses.TryGetValue(symbolId, out var commands))
   {

    foreach (var orderId in commands)
     lineage.Add(orderId);
   }

   foreach (var link in _entries.Values)
   {

    if (link.SymbolId != symbolId)
     continue;

    var close = link.CloseOrderIds;
    for (var i = 0; i < close.Length; i++)
     lineage.Add(close [ i ]);

    var protection = link.ProtectionOrderIds;
    for (var i = 0; i < protection.Length; i++)
     lineage.Add(protection [ i ]);
   }

   foreach (var order in _orders.Values)
   {

    if (order.SymbolId != symbolId)
     continue;

    if (!order.IsProtectiveOrder && !order.IsClosingOrder)
     continue;

    lineage.Add(order.NumericOrderId);
   }

   return [ .. potentialOrderIds.Where(lineage.Contains).Distinct() ];
  }
 }

 /// <summary>
 /// Adds a follow-up or replaces the one with the same close order ID.
 /// </summary>
 public void RecordCloseOrder(CloseOrderRecord order)
 {
  lock (_sync)
  {
   EnsureLoaded();
   _followUps [ order.CloseOrderId ] = order;
   Save();
  }
 }

 public void RemoveCloseOrder(long closeOrderId)
 {
  lock (_sync)
  {
   EnsureLoaded();

   if (_followUps.Remove(closeOrderId))
    Save();
  }
 }

 /// <summary>
 /// Oldest first; a null symbol ID returns every follow-up.
 /// </summary>
 public IReadOnlyList<CloseOrderRecord> GetPendingFollowUps(long? symbolId = null)
 {
  lock (_sync)
  {
   EnsureLoaded();

   return [ .. _followUps.Values.Where(x => !symbolId.HasValue || x.SymbolId == symbolId.Value)
    .OrderBy(x => x.CreatedTicks) ];
  }
 }

 /// <summary>
 /// Caller must hold _sync. A protective order whose linked entry still exists resolves directly;
 /// otherwise every entry's protection list is scanned, and 0 with false comes back when none
 /// matches.
 /// </summary>
 private bool FindEntryOrderId(long numericOrderId, out long entryOrderId)
 {
  if (_orders.TryGetValue(numericOrderId, out var order))
  {

   if (order.IsProtectiveOrder)
   {
    var linked = order.LinkedEntryOrderId;
    if (linked is > 0 && _entries.ContainsKey(linked.Value))
    {
     entryOrderId = linked.Value;
     return true;
    }
   }
  }

  foreach (var link in _entries.Values)
  {

   if (link.ProtectionOrderIds.Contains(numericOrderId))
   {

    entryOrderId = link.EntryOrderId;
    return true;
   }
  }

  entryOrderId = 0;
  return false;
 }

 /// <summary>
 /// Caller must hold _sync and save afterwards. A new record is merged field by field with any
 /// stored one: non-blank strings and positive IDs from the new record win, flags are OR'd, and
 /// fill and timestamp take the larger value.
 /// </summary>
 private void UpsertOrder(OrderRecord order)
 {

  if (_orders.TryGetValue(order.NumericOrderId, out var prior))
  {

   order = prior with {
    AlpacaOrderId = !string.IsNullOrWhiteSpace(order.AlpacaOrderId) ? order.AlpacaOrderId : prior.AlpacaOrderId,
    SymbolId = order.SymbolId > 0 ? order.SymbolId : prior.SymbolId,
    Symbol = !string.IsNullOrWhiteSpace(order.Symbol) ? order.Symbol : prior.Symbol,
    ParentAlpacaOrderId = !string.IsNullOrWhiteSpace(order.ParentAlpacaOrderId) ? order.ParentAlpacaOrderId : prior.ParentAlpacaOrderId,
    LinkedEntryOrderId = order.LinkedEntryOrderId is > 0 ? order.LinkedEntryOrderId : prior.LinkedEntryOrderId,
    ReplacesAlpacaOrderId = !string.IsNullOrWhiteSpace(order.ReplacesAlpacaOrderId) ? order.ReplacesAlpacaOrderId : prior.ReplacesAlpacaOrderId,
    ReplacedByAlpacaOrderId = !string.IsNullOrWhiteSpace(order.ReplacedByAlpacaOrderId) ? order.ReplacedByAlpacaOrderId : prior.ReplacedByAlpacaOrderId,
    Label = !string.IsNullOrWhiteSpace(order.Label) ? order.Label : prior.Label,
    Comment = !string.IsNullOrWhiteSpace(order.Comment) ? order.Comment : prior.Comment,
    IsClosingOrder = order.IsClosingOrder || prior.IsClosingOrder,
    IsProtectiveOrder = order.IsProtectiveOrder || prior.IsProtectiveOrder,
    UpdatedTicks = Math.Max(order.UpdatedTicks, prior.UpdatedTicks),
    OcoGroupKey = !string.IsNullOrWhiteSpace(order.OcoGroupKey) ? order.OcoGroupKey : prior.OcoGroupKey,
    FilledQuantity = Math.Max(order.FilledQuantity, prior.FilledQuantity),
    IsTerminal = order.IsTerminal || prior.IsTerminal, };
  }

  _orders [ order.NumericOrderId ] = order;
  // Only non-blank Alpaca IDs are indexed.
  if (!string.IsNullOrWhiteSpace(order.AlpacaOrderId))
   _orderIdsByAlpacaId [ order.AlpacaOrderId ] = order.NumericOrderId;
 }

 private void EnsureLoaded()
 {
  if (!_loaded)
   Load();
 }

 /// <summary>
 /// Prunes, then writes the full state to a uniquely named temp file and moves it over the real
 /// file with overwrite, so the real file is only replaced by a fully written one. Any exception is
 /// caught and dropped, so callers never see a save error.
 /// </summary>
 private void Save()
 {
  if (_filePath == null)
   return;

  try
  {
   Prune();

   var directory = Path.GetDirectoryName(_filePath);
   if (!string.IsNullOrEmpty(directory))
    Directory.CreateDirectory(directory);

   // Records are sorted by time then ID; symbol IDs become string keys and close IDs are sorted,
   // matching how Load reads them back.
   var snapshot = new TradeStateSnapshot(
    SnapshotVersion,
    [ .. _entries.Values.OrderBy(x => x.CreatedTicks)
     .ThenBy(x => x.EntryOrderId) ],
    [ .. _orders.Values.OrderBy(x => x.UpdatedTicks)
     .ThenBy(x => x.NumericOrderId) ],
    [ .. _followUps.Values.OrderBy(x => x.CreatedTicks) ],
    _symbolCloses
     .ToDictionary(x => x.Key.ToString(), x => x.Value.Order().ToArray()) );

   var json = JsonSerializer.Serialize(
    snapshot,
    AlpacaOrderJsonContext.Default.AlpacaOrderLinkStoreSnapshot);

   // Eight hex characters from a new GUID keep temp names from colliding.
   var tempPath = _filePath + ".tmp." + Guid.NewGuid().ToString("N")[ ..8 ];
   File.WriteAllText(tempPath, json);
   File.Move(tempPath, _filePath, true);
  }
  catch
  {
  }
 }

 /// <summary>
 /// Runs only above MaxOrderCount. Orders named by an entry, its close or protection lists, or a
 /// pending follow-up are kept, and the least recently updated of the rest go first. With 8200
 /// orders, up to 8 are removed; if fewer are unreferenced, the table stays above the limit.
 /// </summary>
 private void Prune()
 {

  if (_orders.Count <= MaxOrderCount)
   return;

  var active = new HashSet<long>();

  foreach (var link in _entries.Values)
  {
   active.Add(link.EntryOrderId);
   var close = link.CloseOrderIds;
   for (var i = 0; i < close.Length; i++)
    active.Add(close [ i ]);
   var protection = link.ProtectionOrderIds;
   for (var i = 0; i < protection.Length; i++)
    active.Add(protection [ i ]);
  }

  foreach (var entry in _followUps.Values)
   active.Add(entry.CloseOrderId);

  var remove = _orders.Values
   .Where(z => !active.Contains(z.NumericOrderId))
   .OrderBy(z => z.UpdatedTicks)
   .Take(_orders.Count - MaxOrderCount)
   .ToArray();

  for (var i = 0; i < remove.Length; i++)
  {
   var z = remove [ i ];
   // The reverse index entry is dropped too, so a lookup by Alpaca ID cannot reach a removed
   // record.
   _orders.Remove(z.NumericOrderId);
   if (!string.IsNullOrWhiteSpace(z.AlpacaOrderId))
    _orderIdsByAlpacaId.Remove(z.AlpacaOrderId);
  }

 }
}
