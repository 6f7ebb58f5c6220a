namespace SodApi;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A VMail chat thread: a conversation between up to four participants. Read-only.
/// </summary>
public sealed class VMailThread {
  /// <summary>
  /// Every property reads this DTO afresh, and the list properties build new arrays on each access.
  /// </summary>
  internal readonly VMailEngine.ThreadDto Dto;

  internal VMailThread(VMailEngine.ThreadDto dto) {
    Dto = dto;
  }

  /// <summary>The thread's id.</summary>
  public int Id => Dto.Id;

  /// <summary>The ModId that created the thread.</summary>
  public string ModId => Dto.Mod;

  /// <summary>The given mail key, or null.</summary>
  public string? Key => Dto.Key;

  /// <summary>The subject line.</summary>
  public string Subject => VMailEngine.Text(Dto.S, null);

  /// <summary>The participants: entry 0 is the sender, 1 the first recipient, then
  /// the further recipients. Unused slots are included.</summary>
  public IReadOnlyList<CitizenRef> Participants =>
    Dto.P.Select(VMailEngine.RefOf).ToArray();

  /// <summary>People copied on the thread.</summary>
  public IReadOnlyList<CitizenRef> Cc => Dto.Cc.Select(VMailEngine.RefOf).ToArray();

  /// <summary>The messages, oldest first.</summary>
  public IReadOnlyList<VMailMessage> Messages =>
    Dto.M.Select((m, i) => new VMailMessage(this, i, m)).ToArray();

  /// <summary>False once the thread no longer exists.</summary>
  public bool IsAlive => VMailEngine.IsAlive(Dto.Id);

  /// <summary>True once the thread has been read.</summary>
  public bool IsRead => VMailEngine.WasRead(Dto.Id);

  /// <inheritdoc/>
  public override string ToString() => $"VMail #{Id} '{Subject}'";
}

/// <summary>
/// One message in a <see cref="VMailThread"/>: who said it, who it was addressed
/// to, when, and what.
/// </summary>
public sealed class VMailMessage {
  private readonly VMailEngine.MessageDto _m;

  internal VMailMessage(VMailThread thread, int index, VMailEngine.MessageDto m) {
    Thread = thread;
    Index = index;
    _m = m;
  }

  /// <summary>The thread it belongs to.</summary>
  public VMailThread Thread { get; }

  /// <summary>Its position in the thread, from 0.</summary>
  public int Index { get; }

  /// <summary>The sender.</summary>
  public CitizenRef From => VMailEngine.RefOf(Thread.Dto.P[_m.By]);

  /// <summary>Who it is addressed to.</summary>
  public CitizenRef To => VMailEngine.RefOf(Thread.Dto.P[_m.To]);

  /// <summary>The text.</summary>
  public string Body => VMailEngine.Text(_m.B, null);

  /// <summary>When it arrived - the in-game clock.</summary>
  public GameDate Time => GameDate.FromGameTime(_m.T);
}

/// <summary>Arguments of the vmail event families
/// (<see cref="ModContext.OnVMailReceived"/> and friends).</summary>
public sealed class VMailEventArgs : SodEventArgs {
  internal VMailEventArgs() { }

  /// <summary>The thread involved.</summary>
  public VMailThread? Thread { get; internal set; }

  /// <summary>The message involved, when the family is about one.</summary>
  public VMailMessage? Message { get; internal set; }

  /// <summary>The citizen a read concerns.</summary>
  public CitizenRef Reader { get; internal set; }

  /// <summary>The reader's computer, when known.</summary>
  public ComputerInfo Computer { get; internal set; }

  /// <inheritdoc/>
  public override string ToString() =>
    $"VMailEventArgs({Thread}, message {Message?.Index})";
}

/// <summary>Builds and sends a <see cref="VMailThread"/>.</summary>
public sealed class VMailBuilder {
  private readonly ModContext _mod;
  private readonly LocalizedText _subject;
  private string? _key;
  private bool _sent;

  /// <summary>
  /// Slot 0 is the sender, and 0 is a placeholder until From is called. Recipients take slots 1 to
  /// 3.
  /// </summary>
  private readonly List<int> _p = new();
  private readonly List<int> _cc = new();

  // Texts are packed when the thread is sent.
  private readonly List<(int By, int To, LocalizedText B, GameDate? T)> _msgs = new();

  internal VMailBuilder(ModContext mod, LocalizedText subject) {
    _mod = mod;
    _subject = subject ?? throw new ArgumentNullException(nameof(subject));
  }

  /// <summary>The sender - a mod citizen or a stock one. Required.</summary>
  public VMailBuilder From(CitizenRef sender) {
    if (!sender.IsValid) {
      throw new ArgumentException("The sender is not a valid citizen.", nameof(sender));
    }

    // Calling From again replaces the sender and keeps the recipients.
    if (_p.Count == 0) {
      _p.Add(VMailEngine.RawOf(sender));
    } else {
      _p[0] = VMailEngine.RawOf(sender);
    }

    return this;
  }

  /// <summary>Adds recipients - mod citizens or stock ones, at most three in all.</summary>
  public VMailBuilder To(params CitizenRef[] recipients) {
    // When To comes before From, slot 0 is reserved with 0. Send rejects the thread if that
    // placeholder is still there.
    if (_p.Count == 0) {
      _p.Add(0);
    }

    foreach (var citizen in recipients ?? Array.Empty<CitizenRef>()) {
      if (!citizen.IsValid) {
        throw new ArgumentException("A recipient is not a valid citizen.", nameof(recipients));
      }

      // The check runs for each citizen, so the recipients before the one that throws stay added.
      if (_p.Count >= 4) {
        throw new ArgumentException("A VMail thread has at most three recipients; use Cc for more.");
      }

      _p.Add(VMailEngine.RawOf(citizen));
    }

    return this;
  }

  /// <summary>Addresses the thread to the player.</summary>
  public VMailBuilder ToPlayers() {
    if (_p.Count == 0) {
      _p.Add(0);
    }

    if (_p.Count >= 4) {
      throw new ArgumentException("A VMail thread has at most three recipients; use Cc for more.");
    }

    // The player takes a recipient slot like any citizen and counts toward the limit of three.
    _p.Add(-999999);
    return this;
  }

  /// <summary>Copies citizens in on the thread, at most 16.</summary>
  public VMailBuilder Cc(params CitizenRef[] citizens) {
    foreach (var citizen in citizens ?? Array.Empty<CitizenRef>()) {
      if (!citizen.IsValid) {
        throw new ArgumentException("A copied citizen is not valid.", nameof(citizens));
      }

      if (_cc.Count >= 16) {
        throw new ArgumentException("A VMail thread is copied to at most 16 citizens.");
      }

      _cc.Add(VMailEngine.RawOf(citizen));
    }

    return this;
  }

  /// <summary>A stable key for the thread; a blank key means none.</summary>
  public VMailBuilder Key(string? key) {
    _key = string.IsNullOrWhiteSpace(key) ? null : key;
    return this;
  }

  /// <summary>The opening message from the sender (participant 0) to participant 1, arriving now by default.</summary>
  public VMailBuilder Message(LocalizedText body, GameDate? at = null) =>
    Message(0, 1, body, at);

  /// <summary>A reply from participant 1 back to the sender, arriving now by default.</summary>
  public VMailBuilder Reply(LocalizedText body, GameDate? at = null) =>
    Message(1, 0, body, at);

  /// <summary>Any message between two participants (0 is the sender, 1, 2, 3 the
  /// recipients in the order given), arriving <paramref name="at"/> (default: now).</summary>
  public VMailBuilder Message(int from, int to, LocalizedText body, GameDate? at = null) {
    // This only checks the 0–3 range. Whether the participant actually exists is checked at Send.
    if (from < 0 || from > 3) {
      throw new ArgumentOutOfRangeException(nameof(from), "Participants are 0 (sender) to 3.");
    }

    if (to < 0 || to > 3) {
      throw new ArgumentOutOfRangeException(nameof(to), "Participants are 0 (sender) to 3.");
    }

    if (_msgs.Count >= 50) {
      throw new InvalidOperationException("A VMail thread holds at most 50 messages.");
    }

    // A null body throws after the 50-message check has passed.
    _msgs.Add((from, to, body ?? throw new ArgumentNullException(nameof(body)), at));
    return this;
  }

  /// <summary>Sends the thread.</summary>
  public VMailThread? Send() {
    if (_sent) {
      throw new InvalidOperationException("This VMail was already sent.");
    }

    // There must be at least a sender and one recipient, and the sender cannot be the placeholder
    // 0.
    if (_p.Count < 2 || _p[0] == 0) {
      throw new InvalidOperationException("A VMail needs From(...) and at least one recipient.");
    }

    if (_msgs.Count == 0) {
      throw new InvalidOperationException("A VMail needs at least one Message(...).");
    }

    foreach (var m in _msgs) {
      // Example: with From and one To there are 2 participants, so Reply (1 to 0) passes but
      // Message(0, 2, ...) fails here.
      if (m.By >= _p.Count || m.To >= _p.Count) {
        throw new InvalidOperationException($"Message between participants {m.By} and {m.To}: the thread has only {_p.Count}.");
      }
    }

    // The builder is marked as sent before packing. If Pack or the engine's Send throws, this
    // builder cannot be sent again.
    _sent = true;
    // The clock is read once, so every message without its own time gets the same timestamp.
    var now = VMailEngine.Now();
    var dto = new VMailEngine.ThreadDto {
      Mod = _mod.Id,
      Key = _key,
      S = VMailEngine.Pack(_subject),
      P = _p.ToList(),
      Cc = _cc.ToList(),
    };

    // Every thread carries four participant slots; unused ones are 0.
    while (dto.P.Count < 4) {
      dto.P.Add(0);
    }

    foreach (var m in _msgs) {
      dto.M.Add(new VMailEngine.MessageDto {
        By = m.By,
        To = m.To,
        B = VMailEngine.Pack(m.B),
        T = m.T.HasValue ? m.T.Value.ToGameTime() : now,
      });
    }

    return VMailEngine.Send(_mod, dto);
  }
}
