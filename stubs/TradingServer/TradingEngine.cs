// Stand-in for the broker's trading server: users, accounts and the trading engine. Market orders fill at
// ask (buy) / bid (sell) into positions; partial and full closes, close by hedge, batch operations; pending
// orders trigger when the price crosses; SL/TP orders close their position; margin, commission and P/L from the
// client's symbol parameters; balance, equity, margin; history; alerts; mails. Every change is pushed on the
// events socket. All state sits behind one lock (Gate); REST handlers run under it.
using System.Security.Cryptography;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Notifications;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using E = BriveTra.Core.Enums.EnWebSocketEventType;

namespace TradingServer;

public sealed class UserRecord
{
    public ClientId Id { get; init; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string InvestorPassword { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Email { get; set; } = "";
    public DateTime? LastLogin { get; set; }
    public List<AccountRecord> Accounts { get; } = [];
    public List<SymbolParameters> SymbolParameters { get; set; } = [];
    public GeneralParameters General { get; set; } = new();
    public List<Mail> Mails { get; } = [];
}

public sealed class AccountRecord
{
    public required AccountInfo Info { get; init; }
    public required UserRecord Owner { get; init; }
    public AccountId Id => Info.Id;
    public double Balance { get; set; }
    public double Credit { get; set; }
    public List<Position> Positions { get; } = [];
    public List<PendingOrder> PendingOrders { get; } = [];
    public List<SLTPOrder> SlTpOrders { get; } = [];
    public List<MarketOrder> MarketOrders { get; } = [];
    public List<Alert> Alerts { get; } = [];
    public List<AccountHistory> History { get; } = [];
}

public sealed record PasswordResult(bool Success, string Message, string? ResetToken = null);

public sealed record DemoAccountResult(ClientId ClientID, AccountId AccountID, string FirstName, string UserName,
    string Password, string InvestorPassword, string Email);

public sealed class TradingEngine
{
    private readonly SeedData _seed;
    private readonly MarketSimulator _market;
    private readonly EventBus _bus;
    private readonly Dictionary<string, UserRecord> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<ulong, AccountRecord> _accounts = [];
    private ulong _ticket = 100000, _alertId, _mailId, _clientId = 100, _accountId = 9000;

    /// <summary>The one lock over all trading state.</summary>
    public object Gate { get; } = new();

    private static DateTime Now => DateTime.UtcNow;
    private static double RoundMoney(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    private static EnSideType Opposite(EnSideType s) => s == EnSideType.Buy ? EnSideType.Sell : EnSideType.Buy;

    public TradingEngine(SeedData seed, MarketSimulator market, EventBus bus)
    {
        _seed = seed;
        _market = market;
        _bus = bus;
        foreach (var su in seed.Users)
        {
            var u = AddUser(new ClientId(su.Id), su.UserName, su.Password, su.InvestorPassword, su.FullName, su.Email,
                su.SymbolParameters);
            foreach (var sa in su.Accounts)
                AddAccount(u, new AccountId(sa.Id), sa.Balance, sa.Demo, sa.AccountType, sa.Credit);
        }
        market.PricesChanged += quotes => OnPrices(quotes.Select(q => q.Id).ToHashSet());
    }

    // ---------------------------------------------------------------- public hooks for tests

    public AccountSummary GetSummary(AccountId id)
    {
        lock (Gate)
            return Summary(Account(id));
    }

    public List<Position> GetPositions(AccountId id)
    {
        lock (Gate)
            return SeedData.Clone(Account(id).Positions);
    }

    public double GetBalance(AccountId id)
    {
        lock (Gate)
            return Account(id).Balance;
    }

    /// <summary>Balance operation (negative = withdrawal): history row + pushes, like a back-office deposit.</summary>
    public void Deposit(AccountId id, double amount, string? comment = null)
    {
        lock (Gate)
        {
            var a = Account(id);
            BalanceOp(a, amount, comment ?? (amount >= 0 ? "Deposit" : "Withdrawal"), true);
            Done(a);
        }
    }

    public UserRecord? FindUser(string? name)
    {
        lock (Gate)
            return name != null && _users.TryGetValue(name, out var u) ? u : null;
    }

    public UserRecord? CheckPassword(string? name, string? password)
    {
        lock (Gate)
        {
            var u = FindUser(name);
            return u != null && password != null && u.Password == password ? u : null;
        }
    }

    // ---------------------------------------------------------------- users and accounts

    private UserRecord AddUser(ClientId id, string name, string password, string investor, string fullName, string email,
        List<SymbolParameters>? parameters)
    {
        var u = new UserRecord
        {
            Id = id, UserName = name, Password = password, InvestorPassword = investor, FullName = fullName, Email = email,
            SymbolParameters = SeedData.Clone(parameters ?? _seed.SymbolParameters),
            General = SeedData.Clone(_seed.GeneralParameters)
        };
        ulong n = 0;
        foreach (var p in u.SymbolParameters)
        {
            p.ClientId = id;
            p.Id = id.Value * 1000 + ++n;
        }
        u.General.ClientId = id;
        u.Mails.Add(new Mail
        {
            Id = ++_mailId, From = "support", To = name, Subject = "Welcome",
            Body = $"Welcome to {_seed.CompanyName}, {fullName}.", DateTime = Now
        });
        _users[name] = u;
        return u;
    }

    private AccountRecord AddAccount(UserRecord u, AccountId id, double balance, bool demo, EnAccountType type, double credit)
    {
        var a = new AccountRecord
        {
            Info = new AccountInfo { Id = id, ClientId = u.Id, DemoAccount = demo, AccountType = type, CreationDate = Now },
            Owner = u,
            Credit = credit
        };
        u.Accounts.Add(a);
        _accounts[id.Value] = a;
        if (balance != 0)
            BalanceOp(a, balance, "Initial deposit", false);
        return a;
    }

    private AccountRecord Account(AccountId id)
        => _accounts.TryGetValue(id.Value, out var a) ? a : throw new ApiError(404, "AccountNotFound", $"Account {id} not found.");

    /// <summary>The user's account; id 0 means the user's first account.</summary>
    internal AccountRecord Own(UserRecord u, AccountId id)
    {
        var a = id.IsValid ? u.Accounts.FirstOrDefault(x => x.Id == id) : u.Accounts.FirstOrDefault();
        return a ?? throw new ApiError(404, "AccountNotFound", $"Account {id} not found for {u.UserName}.");
    }

    internal (AccountRecord, Position) OwnPosition(UserRecord u, TicketId id)
    {
        foreach (var a in u.Accounts)
            if (a.Positions.FirstOrDefault(p => p.Id == id) is { } p)
                return (a, p);
        throw new ApiError(404, "PositionNotFound", $"Position {id} not found.");
    }

    private T Find<T>(UserRecord u, Func<AccountRecord, IEnumerable<T>> list, Func<T, bool> match, string what,
        out AccountRecord owner) where T : class
    {
        foreach (var a in u.Accounts)
            if (list(a).FirstOrDefault(match) is { } item)
            {
                owner = a;
                return item;
            }
        throw new ApiError(404, what + "NotFound", $"{what} not found.");
    }

    internal LoginResponse LoginResponse(Session s, int minutes) => new()
    {
        Client = new Client
        {
            Id = s.User.Id, UserName = s.User.UserName, FullName = s.User.FullName,
            FirstName = s.User.FullName.Split(' ', 2)[0], LastName = s.User.FullName.Split(' ', 2).ElementAtOrDefault(1)
        },
        Token = s.AccessToken,
        RefreshToken = s.RefreshToken,
        TokenExpiry = minutes,
        GmtOffset = s.User.General.GMTOffset,
        ServerGmtOffset = TimeSpan.Zero,
        EnableNews = s.User.General.EnableNews,
        SliderNewsContent = _seed.News.OrderByDescending(n => n.DateTime).FirstOrDefault()?.Title,
        PrivateSliderNewsContent = s.User.General.PrivateSliderNewsContent,
        IsTermsAccepted = true,
        LastLoginTime = s.User.LastLogin,
        CompanyName = _seed.CompanyName,
        DecimalPlacesForAmountFormatting = 2,
        ReQuoteTimeoutDuration = TimeSpan.FromSeconds(10),
        LastTickTime = _market.LastTickTime
    };

    internal List<AccountInfo> Accounts(UserRecord u) => u.Accounts.Select(a => a.Info).ToList();

    internal List<AccountDetails> Details(UserRecord u) => u.Accounts.Select(a =>
    {
        var s = Summary(a);
        return new AccountDetails
        {
            ClientId = u.Id, FullName = u.FullName, AccountId = a.Id, TradingType = s.TradingType, Balance = s.Balance,
            FloatingProfitLoss = s.FloatingProfitLoss, Equity = s.Equity, UsedMargin = s.UsedMargin,
            FreeMargin = s.FreeMargin, MarginLevel = s.MarginLevel, Credit = s.Credit,
            DemoAccount = a.Info.DemoAccount, CapabilityProfile = new AccountCapabilityProfile { AccountType = a.Info.AccountType.ToString() }
        };
    }).ToList();

    internal List<AccountHistory> History(UserRecord u, AccountId id, DateTime? from, DateTime? to)
    {
        var a = Own(u, id);
        var f = from is { } x && x != default ? Wire.Utc(x) : DateTime.MinValue;
        var t = to is { } y && y != default ? Wire.Utc(y) : DateTime.MaxValue;
        return a.History.Where(h => h.DateTime >= f && h.DateTime <= t).OrderBy(h => h.DateTime).ToList();
    }

    internal PasswordResult ChangePassword(UserRecord u, ChangePasswordRequest r)
    {
        if (r.ClientId.IsValid && r.ClientId != u.Id)
            return new(false, "The client id does not belong to this login.");
        if (r.OldPassword != u.Password)
            return new(false, "The current password is wrong.");
        if (string.IsNullOrEmpty(r.NewPassword) || r.NewPassword.Length < 6)
            return new(false, "The new password must have at least 6 characters.");
        if (!string.IsNullOrEmpty(r.ConfirmPassword) && r.ConfirmPassword != r.NewPassword)
            return new(false, "The confirmation does not match the new password.");
        u.Password = r.NewPassword;
        return new(true, "Password changed.");
    }

    internal PasswordResult ResetPassword(string? userName, string? email)
    {
        var u = FindUser(userName);
        if (u == null || !string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase))
            return new(false, "Unknown user name or e-mail address.");
        return new(true, $"A reset link was sent to {u.Email}.", Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
    }

    internal DemoAccountResult CreateDemo(string? name, string? email, double deposit)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ApiError(400, "InvalidName", "A name is required.");
        var clientId = new ClientId(++_clientId);
        var userName = "demo" + clientId.Value;
        while (_users.ContainsKey(userName))
            userName += "x";
        var password = RandomPassword();
        var investor = RandomPassword();
        var u = AddUser(clientId, userName, password, investor, name.Trim(), email ?? "", null);
        var a = AddAccount(u, new AccountId(++_accountId), deposit > 0 ? deposit : 10000, true, EnAccountType.NormalAccount, 0);
        return new DemoAccountResult(u.Id, a.Id, name.Trim().Split(' ')[0], userName, password, investor, u.Email);
    }

    private static string RandomPassword()
    {
        const string chars = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return new string(RandomNumberGenerator.GetItems<char>(chars, 10));
    }

    // ---------------------------------------------------------------- prices, P/L, margin, summary

    private Symbol Sym(SymbolId id) => _market.GetSymbol(id) ?? throw new ApiError(404, "SymbolNotFound", $"Symbol {id} not found.");

    private MarketSimulator.Quote Q(SymbolId id) => _market.GetQuote(id) ?? throw new ApiError(404, "SymbolNotFound", $"Symbol {id} has no price.");

    private static SymbolParameters Prm(AccountRecord a, SymbolId id)
        => a.Owner.SymbolParameters.FirstOrDefault(p => p.SymbolId == id)
           ?? new SymbolParameters { SymbolId = id, SpreadType = EnSpreadType.FIXED, InitialMarginType = EnInitialMarginType.Percentage, InitialMargin = 1, Visible = true };

    /// <summary>Converts an amount in the symbol's quote currency into USD through its reference symbol
    /// (CURRENCIES multiplies, SYMBOLS divides; bid for a buy, ask for a sell), as the client does.</summary>
    private double ToUsd(Symbol s, double value, EnSideType side)
    {
        if (!s.ReferenceSymbolId.IsValid || _market.GetQuote(s.ReferenceSymbolId) is not { } r)
            return value;
        var price = side == EnSideType.Buy ? r.Bid : r.Ask;
        if (price <= 0)
            return value;
        return s.ReferenceSymbolCalculationType == EnReferenceSymbolCalculationType.SYMBOLS ? value / price : value * price;
    }

    private double Gross(Symbol s, EnSideType side, double open, double close, double amount)
    {
        double diff = s.CalculationType == EnCalculationType.Indirect
            ? (side == EnSideType.Buy ? 1 / open - 1 / close : 1 / close - 1 / open)
            : (side == EnSideType.Buy ? close - open : open - close);
        return ToUsd(s, diff * s.ContractSize * amount, side);
    }

    private double Commission(EnCommissionType type, double? value, Symbol s, double amount, double price, EnSideType side)
        => type switch
        {
            EnCommissionType.PercentOfTurnover => ToUsd(s, amount * s.ContractSize * price * (value ?? 0) / 100, side),
            EnCommissionType.PerLot => amount * (value ?? 0),
            EnCommissionType.PerTrade => value ?? 0,
            _ => 0
        };

    private double Margin(AccountRecord a, Position p)
    {
        var s = Sym(p.SymbolId);
        var prm = Prm(a, p.SymbolId);
        var m = prm.InitialMarginType == EnInitialMarginType.Value
            ? prm.InitialMargin * p.Amount
            : prm.InitialMargin / 100 * p.OpenPrice * s.ContractSize * p.Amount;
        if (s.ReferenceSymbolId.IsValid && _market.GetQuote(s.ReferenceSymbolId) is { } r)
        {
            var rate = p.Side == EnSideType.Buy ? r.Ask : r.Bid;
            if (rate > 0)
                m = prm.InitialMarginReferenceSymbolCalculationType == EnReferenceSymbolCalculationType.SYMBOLS ? m / rate : m * rate;
        }
        return RoundMoney(m);
    }

    private static double ClosingPrice(Position p, MarketSimulator.Quote q) => p.Side == EnSideType.Buy ? q.Bid : q.Ask;

    /// <summary>Recomputes current price, P/L (gross − close commission + interest) and margin; true if changed.</summary>
    private bool Refresh(AccountRecord a, Position p)
    {
        var s = Sym(p.SymbolId);
        var price = ClosingPrice(p, Q(p.SymbolId));
        var prm = Prm(a, p.SymbolId);
        var closeCommission = RoundMoney(Commission(prm.CloseCommissionType, prm.CloseCommissionValue, s, p.Amount, price, p.Side));
        var pl = RoundMoney(Gross(s, p.Side, p.OpenPrice, price, p.Amount) - closeCommission + p.Interest);
        var margin = Margin(a, p);
        var changed = pl != p.ProfitLoss || p.CurrentPrice != price || margin != p.UsedMargin;
        p.CurrentPrice = price;
        p.ProfitLoss = pl;
        p.CloseCommissionValue = closeCommission;
        p.UsedMargin = margin;
        if (changed)
            p.LastUpdateTime = Now;
        return changed;
    }

    /// <summary>Floating P/L = Σ(position P/L − its open commission); equity = balance + credit + floating.</summary>
    internal AccountSummary Summary(AccountRecord a)
    {
        double floating = 0, used = 0;
        foreach (var p in a.Positions)
        {
            floating += p.ProfitLoss - p.OpenCommissionValue;
            used += p.UsedMargin;
        }
        var equity = RoundMoney(a.Balance + a.Credit + floating);
        used = RoundMoney(used);
        return new AccountSummary
        {
            AccountId = a.Id,
            Balance = RoundMoney(a.Balance),
            FloatingProfitLoss = RoundMoney(floating),
            Equity = equity,
            UsedMargin = used,
            FreeMargin = RoundMoney(equity - used),
            MarginLevel = used > 0 ? RoundMoney(equity / used * 100) : 0,
            Credit = a.Credit
        };
    }

    private void Push(AccountRecord a, E type, object value) => _bus.ToAccount(a.Id, type, value);

    /// <summary>After a change: push the summary and check the account's alerts.</summary>
    private void Done(AccountRecord a)
    {
        Push(a, E.EVENT_TYPE_ACCOUNT, Summary(a));
        CheckAlerts(a);
    }

    private void AddHistory(AccountRecord a, AccountHistory h, bool push = true)
    {
        a.History.Add(h);
        if (push)
            Push(a, E.EVENT_TYPE_WEBSOCKET_EVENT_ACCOUNT_HISTORY, h);
    }

    private void BalanceOp(AccountRecord a, double amount, string comment, bool push)
    {
        a.Balance = RoundMoney(a.Balance + amount);
        AddHistory(a, new AccountHistory
        {
            AccountId = a.Id, Ticket = ++_ticket, Type = amount >= 0 ? EnHistoryType.Deposit : EnHistoryType.Withdrawal,
            DateTime = Now, Amount = amount, Comment = comment, Status = "Done"
        }, push);
    }

    // ---------------------------------------------------------------- price changes

    private void OnPrices(HashSet<SymbolId> changed)
    {
        lock (Gate)
        {
            foreach (var a in _accounts.Values)
            {
                try
                {
                    var touched = false;
                    foreach (var o in a.PendingOrders.Where(o => changed.Contains(o.SymbolId)).ToList())
                    {
                        if (Triggered(o.Type, o.Price, Q(o.SymbolId)))
                        {
                            FillPending(a, o);
                            touched = true;
                        }
                    }
                    foreach (var p in a.Positions.Where(p => changed.Contains(p.SymbolId)).ToList())
                    {
                        var o = a.SlTpOrders.FirstOrDefault(x => x.PositionId == p.Id);
                        if (o != null && SlTpHit(p, o, out var why))
                        {
                            a.SlTpOrders.Remove(o);
                            Push(a, E.SlTpOrderDelete, o.Id.Value);
                            Close(a, p, o.Amount, why);
                            if (a.Positions.Contains(p))
                            {
                                p.StopLoss = null;
                                p.TakeProfit = null;
                                Push(a, E.Update, p);
                            }
                            touched = true;
                        }
                    }
                    foreach (var p in a.Positions)
                    {
                        if ((changed.Contains(p.SymbolId) || changed.Contains(Sym(p.SymbolId).ReferenceSymbolId)) && Refresh(a, p))
                        {
                            Push(a, E.Update, p);
                            touched = true;
                        }
                    }
                    if (touched)
                        Push(a, E.EVENT_TYPE_ACCOUNT, Summary(a));
                    CheckAlerts(a);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"Price update for account {a.Id}: {e}");
                }
            }
        }
    }

    private static bool Triggered(EnPendingType type, double price, MarketSimulator.Quote q) => type switch
    {
        EnPendingType.BuyLimit => q.Ask <= price,
        EnPendingType.BuyStop => q.Ask >= price,
        EnPendingType.SellLimit => q.Bid >= price,
        EnPendingType.SellStop => q.Bid <= price,
        _ => false
    };

    private bool SlTpHit(Position p, SLTPOrder o, out string why)
    {
        var c = ClosingPrice(p, Q(p.SymbolId));
        var buy = p.Side == EnSideType.Buy;
        why = "";
        if (o.StopLoss is { } sl && (buy ? c <= sl : c >= sl))
            why = "Stop loss";
        else if (o.TakeProfit is { } tp && (buy ? c >= tp : c <= tp))
            why = "Take profit";
        return why.Length > 0;
    }

    // ---------------------------------------------------------------- market orders and positions

    private void CheckOpen(Symbol s, SymbolParameters prm, EnSideType side, double amount)
    {
        if (side != EnSideType.Buy && side != EnSideType.Sell)
            throw new ApiError(400, "InvalidSide", "Side must be buy or sell.");
        if (s.TradeMode == EnTradeMode.Disabled)
            throw new ApiError(400, "TradingDisabled", $"Trading is disabled for {s.Name}.");
        if (s.TradeMode == EnTradeMode.CloseOnly)
            throw new ApiError(400, "TradeModeCloseOnly", $"Only closing is allowed for {s.Name}.");
        if ((s.TradeMode == EnTradeMode.BuyOnly && side != EnSideType.Buy) || (s.TradeMode == EnTradeMode.SellOnly && side != EnSideType.Sell))
            throw new ApiError(400, "TradeModeSideDisabled", $"This side is not allowed for {s.Name}.");
        if (!MarketOpen(s.TradingTimes, Now))
            throw new ApiError(400, "MarketClosed", $"The market for {s.Name} is closed.");
        if (!(amount > 0) || double.IsInfinity(amount))
            throw new ApiError(400, "InvalidVolume", "The amount must be positive.");
        if (prm.MinimumAmountPerDeal > 0 && amount < prm.MinimumAmountPerDeal - 1e-9)
            throw new ApiError(400, "VolumeBelowMin", $"The minimum amount per deal is {prm.MinimumAmountPerDeal}.");
        if (prm.MaximumAmountPerDeal > 0 && amount > prm.MaximumAmountPerDeal + 1e-9)
            throw new ApiError(400, "VolumeAboveMax", $"The maximum amount per deal is {prm.MaximumAmountPerDeal}.");
    }

    /// <summary>Open from the weekly open to the weekly close (the same instant: open all week), UTC, outside the
    /// daily closing times (From &gt; To spans midnight).</summary>
    private static bool MarketOpen(TradingTimes? t, DateTime utc)
    {
        if (t == null)
            return true;
        const int week = 7 * 24 * 60;
        static int MinuteOfWeek(DayOfWeek d, TimeOnly x) => (int)d * 24 * 60 + x.Hour * 60 + x.Minute;
        var time = TimeOnly.FromDateTime(utc);
        int now = MinuteOfWeek(utc.DayOfWeek, time), open = MinuteOfWeek(t.WeeklyOpenDay, t.WeeklyOpenFrom),
            close = MinuteOfWeek(t.WeeklyCloseDay, t.WeeklyCloseTo);
        if (open != close && (now - open + week) % week >= (close - open + week) % week)
            return false;
        return !(t.DailyClosingTimes ?? []).Any(c => c.From <= c.To ? time >= c.From && time < c.To : time >= c.From || time < c.To);
    }

    private Position Open(AccountRecord a, Symbol s, EnSideType side, double amount, double price, string? comment,
        double? sl, double? tp, TicketId? id = null, bool checkMargin = false)
    {
        var prm = Prm(a, s.Id);
        var p = new Position
        {
            Id = id ?? new TicketId(++_ticket), AccountId = a.Id, ClientId = a.Owner.Id, DateTime = Now, Side = side,
            Amount = amount, SymbolId = s.Id, SymbolName = s.Name, OpenPrice = price, Comment = comment,
            Status = EnPositionStatus.Open, SymbolDigits = s.Digits, LastUpdateTime = Now
        };
        p.OpenCommissionValue = RoundMoney(Commission(prm.OpenCommissionType, prm.OpenCommissionValue, s, amount, price, side));
        Refresh(a, p);
        if (checkMargin)
        {
            var free = Summary(a).FreeMargin ?? 0;
            if (free < p.UsedMargin + p.OpenCommissionValue)
                throw new ApiError(400, "InsufficientMargin", $"Not enough free margin: {free} available, {p.UsedMargin} needed.");
        }
        a.Positions.Add(p);
        AddMarketOrder(a, new MarketOrder
        {
            Id = p.Id, AccountId = a.Id, ClientId = a.Owner.Id, OrderAction = EnOrderAction.New, Status = 1, Side = side,
            Amount = amount, SymbolId = s.Id, Price = price, OpenPrice = price, TicketId = p.Id, Comment = comment, DateTime = Now
        });
        Push(a, E.New, p);
        if (sl != null || tp != null)
            AttachSlTp(a, p, amount, sl, tp);
        return p;
    }

    private void AddMarketOrder(AccountRecord a, MarketOrder o)
    {
        a.MarketOrders.Add(o);
        if (a.MarketOrders.Count > 500)
            a.MarketOrders.RemoveAt(0);
        Push(a, E.MarketOrderNew, o);
    }

    /// <summary>Closes <paramref name="amount"/> lots (0 or ≥ the position = all) at the market or at atPrice.
    /// Balance += gross P/L − close commission − the closed share of the open commission.</summary>
    private CloseMarketOrder Close(AccountRecord a, Position p, double amount, string? comment, double? atPrice = null)
    {
        var s = Sym(p.SymbolId);
        var prm = Prm(a, p.SymbolId);
        if (amount <= 0 || amount > p.Amount - 1e-9)
            amount = p.Amount;
        var full = amount >= p.Amount;
        var price = atPrice ?? ClosingPrice(p, Q(p.SymbolId));
        var gross = RoundMoney(Gross(s, p.Side, p.OpenPrice, price, amount));
        var closeCommission = RoundMoney(Commission(prm.CloseCommissionType, prm.CloseCommissionValue, s, amount, price, p.Side));
        var openShare = full ? p.OpenCommissionValue : RoundMoney(p.OpenCommissionValue * amount / p.Amount);
        a.Balance = RoundMoney(a.Balance + gross - closeCommission - openShare);

        var ticket = new TicketId(++_ticket);
        var before = p.Amount;
        AddMarketOrder(a, new MarketOrder
        {
            Id = ticket, AccountId = a.Id, ClientId = a.Owner.Id, OrderAction = EnOrderAction.Close, Status = 1,
            Side = Opposite(p.Side), Amount = amount, SymbolId = p.SymbolId, Price = price, OpenPrice = p.OpenPrice,
            TicketId = p.Id, Comment = comment, DateTime = Now
        });
        AddHistory(a, new AccountHistory
        {
            AccountId = a.Id, Ticket = ticket.Value, Type = EnHistoryType.Close, DateTime = Now, SymbolId = p.SymbolId,
            SymbolName = p.SymbolName, Amount = amount, Side = p.Side, OpenTime = p.DateTime, OpenPrice = p.OpenPrice,
            ClosePrice = price, StopLoss = p.StopLoss, TakeProfit = p.TakeProfit, Commission = RoundMoney(closeCommission + openShare),
            Intereset = 0, ProfitLoss = gross, Comment = comment, Status = full ? "Closed" : "PartiallyClosed",
            OpenTicket = p.Id.Value, CloseTicket = ticket.Value, OpenPositionAmount = before, OpenPositionTime = p.DateTime,
            PositionOpenCommission = openShare
        });

        var sltp = a.SlTpOrders.FirstOrDefault(o => o.PositionId == p.Id);
        if (full)
        {
            a.Positions.Remove(p);
            p.Status = EnPositionStatus.Closed;
            if (sltp != null)
            {
                a.SlTpOrders.Remove(sltp);
                Push(a, E.SlTpOrderDelete, sltp.Id.Value);
            }
            Push(a, E.ClosingByEndDay, p.Id.Value);
        }
        else
        {
            p.Amount = Math.Round(before - amount, 8);
            p.OpenCommissionValue = RoundMoney(p.OpenCommissionValue - openShare);
            if (sltp != null && sltp.Amount > p.Amount)
            {
                sltp.Amount = p.Amount;
                Push(a, E.SlTpOrderUpdate, sltp);
            }
            Refresh(a, p);
            Push(a, E.Update, p);
        }
        return new CloseMarketOrder
        {
            Id = p.Id, Amount = amount, RemainingAmount = full ? 0 : p.Amount, Price = price, ProfitLoss = gross
        };
    }

    internal NewMarketOrder NewMarketOrder(UserRecord u, NewMarketOrderRequest r)
    {
        var a = Own(u, r.AccountId);
        var s = Sym(r.SymbolId);
        CheckOpen(s, Prm(a, s.Id), r.Side, r.Amount);
        var q = Q(s.Id);
        var price = r.Side == EnSideType.Buy ? q.Ask : q.Bid;
        var p = Open(a, s, r.Side, r.Amount, price, r.Comment, null, null, checkMargin: true);
        Done(a);
        return new NewMarketOrder { Id = p.Id, SymbolId = s.Id, Side = r.Side, Amount = r.Amount, Price = price };
    }

    internal CloseMarketOrder CloseMarketOrder(UserRecord u, AccountId account, TicketId positionId, double amount, string? comment)
    {
        var (a, p) = OwnPosition(u, positionId);
        if (account.IsValid && a.Id != account)
            throw new ApiError(404, "PositionNotFound", $"Position {positionId} is not in account {account}.");
        var result = Close(a, p, amount, comment);
        Done(a);
        return result;
    }

    internal List<CloseMarketOrder> CloseByHedge(UserRecord u, CloseMarketOrdersByHedgeRequest r)
    {
        var (a, first) = OwnPosition(u, r.FirstPositionId);
        var (b, second) = OwnPosition(u, r.SecondPositionId);
        if (a != b || first.SymbolId != second.SymbolId || first.Side == second.Side)
            throw new ApiError(400, "NotHedged", "Close by hedge needs two opposite positions of one symbol in one account.");
        var result = Hedge(a, first, second, r.Amount);
        Done(a);
        return result;
    }

    /// <summary>Closes the overlapping amount of two opposite positions at one price (so the spread is not paid twice).</summary>
    private List<CloseMarketOrder> Hedge(AccountRecord a, Position first, Position second, double amount)
    {
        var overlap = Math.Min(first.Amount, second.Amount);
        if (amount <= 0 || amount > overlap)
            amount = overlap;
        var price = ClosingPrice(first, Q(first.SymbolId));
        return
        [
            Close(a, first, amount, $"Close by hedge with #{second.Id}", price),
            Close(a, second, amount, $"Close by hedge with #{first.Id}", price)
        ];
    }

    internal bool CloseAll(UserRecord u, AccountId id)
    {
        var a = Own(u, id);
        foreach (var p in a.Positions.ToList())
            Close(a, p, 0, "Close all");
        Done(a);
        return true;
    }

    internal bool CloseAllByHedge(UserRecord u, AccountId id)
    {
        var a = Own(u, id);
        while (true)
        {
            var buy = a.Positions.FirstOrDefault(p => p.Side == EnSideType.Buy &&
                a.Positions.Any(q => q.Side == EnSideType.Sell && q.SymbolId == p.SymbolId));
            if (buy == null)
                break;
            var sell = a.Positions.First(q => q.Side == EnSideType.Sell && q.SymbolId == buy.SymbolId);
            Hedge(a, buy, sell, 0);
        }
        Done(a);
        return true;
    }

    internal List<Position> Positions(UserRecord u, AccountId id) => Own(u, id).Positions.ToList();

    internal List<MarketOrder> MarketOrders(UserRecord u, AccountId id) => Own(u, id).MarketOrders.ToList();

    internal MarketOrder MarketOrder(UserRecord u, TicketId id) => Find(u, a => a.MarketOrders, o => o.Id == id, "MarketOrder", out _);

    // ---------------------------------------------------------------- pending orders

    private static EnSideType SideOf(EnPendingType t) => t is EnPendingType.BuyLimit or EnPendingType.BuyStop ? EnSideType.Buy : EnSideType.Sell;

    private static double? Level(double? v) => v is > 0 ? v : null;

    private void CheckPending(Symbol s, EnPendingType type, double price, double? sl, double? tp)
    {
        if (!Enum.IsDefined(type))
            throw new ApiError(400, "InvalidType", "Unknown pending order type.");
        if (!(price > 0))
            throw new ApiError(400, "InvalidPrice", "The price must be positive.");
        var q = Q(s.Id);
        if (Triggered(type, price, q))
            throw new ApiError(400, "InvalidPrice",
                $"A {type} at {price} would trigger at once (bid {q.Bid}, ask {q.Ask}).");
        var buy = SideOf(type) == EnSideType.Buy;
        if (sl is { } x && (buy ? x >= price : x <= price))
            throw new ApiError(400, "InvalidStopLoss", $"The stop loss must be {(buy ? "below" : "above")} {price}.");
        if (tp is { } y && (buy ? y <= price : y >= price))
            throw new ApiError(400, "InvalidTakeProfit", $"The take profit must be {(buy ? "above" : "below")} {price}.");
    }

    internal PendingOrder NewPending(UserRecord u, NewPendingOrderRequest r)
    {
        var a = Own(u, r.AccountId);
        var s = Sym(r.SymbolId);
        CheckOpen(s, Prm(a, s.Id), SideOf(r.Type), r.Amount);
        var price = Math.Round(r.Price, s.Digits);
        CheckPending(s, r.Type, price, Level(r.StopLoss), Level(r.TakeProfit));
        var o = new PendingOrder
        {
            Id = new TicketId(++_ticket), AccountId = a.Id, ClientId = u.Id, Side = SideOf(r.Type), Type = r.Type,
            Amount = r.Amount, SymbolId = s.Id, SymbolName = s.Name, Price = price, StopLoss = Level(r.StopLoss),
            TakeProfit = Level(r.TakeProfit), DateTime = Now, Comment = r.Comment
        };
        a.PendingOrders.Add(o);
        Push(a, E.PendingOrderNew, o);
        return o;
    }

    internal PendingOrder UpdatePending(UserRecord u, UpdatePendingOrderRequest r)
    {
        var o = Find(u, a => a.PendingOrders, x => x.Id == r.Id, "PendingOrder", out var a);
        var s = Sym(o.SymbolId);
        var amount = r.Amount > 0 ? r.Amount : o.Amount;
        CheckOpen(s, Prm(a, s.Id), o.Side, amount);
        var price = r.Price > 0 ? Math.Round(r.Price, s.Digits) : o.Price;
        CheckPending(s, o.Type, price, Level(r.StopLoss), Level(r.TakeProfit));
        o.Price = price;
        o.Amount = amount;
        o.StopLoss = Level(r.StopLoss);
        o.TakeProfit = Level(r.TakeProfit);
        if (r.Comment != null)
            o.Comment = r.Comment;
        Push(a, E.PendingOrderUpdate, o);
        return o;
    }

    internal ulong DeletePending(UserRecord u, TicketId id)
    {
        var o = Find(u, a => a.PendingOrders, x => x.Id == id, "PendingOrder", out var a);
        a.PendingOrders.Remove(o);
        Push(a, E.PendingOrderDelete, o.Id.Value);
        return o.Id.Value;
    }

    internal bool DeleteAllPending(UserRecord u, AccountId id)
    {
        var a = Own(u, id);
        foreach (var o in a.PendingOrders.ToList())
        {
            a.PendingOrders.Remove(o);
            Push(a, E.PendingOrderDelete, o.Id.Value);
        }
        return true;
    }

    internal List<PendingOrder> PendingOrders(UserRecord u, AccountId id) => Own(u, id).PendingOrders.ToList();

    internal PendingOrder PendingOrder(UserRecord u, TicketId id) => Find(u, a => a.PendingOrders, o => o.Id == id, "PendingOrder", out _);

    /// <summary>A triggered pending order becomes a position with the same ticket, filled at the market.</summary>
    private void FillPending(AccountRecord a, PendingOrder o)
    {
        a.PendingOrders.Remove(o);
        Push(a, E.PendingOrderDelete, o.Id.Value);
        var q = Q(o.SymbolId);
        Open(a, Sym(o.SymbolId), o.Side, o.Amount, o.Side == EnSideType.Buy ? q.Ask : q.Bid,
            o.Comment ?? $"{o.Type} #{o.Id}", o.StopLoss, o.TakeProfit, o.Id);
    }

    // ---------------------------------------------------------------- SL/TP orders

    private void CheckLevels(Position p, double? sl, double? tp)
    {
        var c = ClosingPrice(p, Q(p.SymbolId));
        var buy = p.Side == EnSideType.Buy;
        if (sl is { } x && (buy ? x >= c : x <= c))
            throw new ApiError(400, "InvalidStopLoss",
                $"The stop loss {x} must be {(buy ? "below" : "above")} the current price {c}.");
        if (tp is { } y && (buy ? y <= c : y >= c))
            throw new ApiError(400, "InvalidTakeProfit",
                $"The take profit {y} must be {(buy ? "above" : "below")} the current price {c}.");
    }

    /// <summary>Creates or replaces the position's one SL/TP order.</summary>
    private SLTPOrder AttachSlTp(AccountRecord a, Position p, double amount, double? sl, double? tp)
    {
        if (amount <= 0 || amount > p.Amount)
            amount = p.Amount;
        var o = a.SlTpOrders.FirstOrDefault(x => x.PositionId == p.Id);
        var isNew = o == null;
        o ??= new SLTPOrder
        {
            Id = new TicketId(++_ticket), AccountId = a.Id, ClientId = a.Owner.Id, PositionId = p.Id, Side = p.Side,
            SymbolId = p.SymbolId, SymbolName = p.SymbolName, DateTime = Now
        };
        o.Amount = amount;
        o.StopLoss = sl;
        o.TakeProfit = tp;
        if (isNew)
            a.SlTpOrders.Add(o);
        p.StopLoss = sl;
        p.TakeProfit = tp;
        p.LastUpdateTime = Now;
        Push(a, isNew ? E.SlTpOrderNew : E.SlTpOrderUpdate, o);
        Push(a, E.Update, p);
        return o;
    }

    private void DetachSlTp(AccountRecord a, SLTPOrder o)
    {
        a.SlTpOrders.Remove(o);
        Push(a, E.SlTpOrderDelete, o.Id.Value);
        if (a.Positions.FirstOrDefault(x => x.Id == o.PositionId) is { } p)
        {
            p.StopLoss = null;
            p.TakeProfit = null;
            p.LastUpdateTime = Now;
            Push(a, E.Update, p);
        }
    }

    internal SLTPOrder NewSlTp(UserRecord u, AccountId account, TicketId positionId, double amount, double? stopLoss, double? takeProfit)
    {
        var (a, p) = OwnPosition(u, positionId);
        if (account.IsValid && a.Id != account)
            throw new ApiError(404, "PositionNotFound", $"Position {positionId} is not in account {account}.");
        var sl = Level(stopLoss);
        var tp = Level(takeProfit);
        if (sl == null && tp == null)
            throw new ApiError(400, "InvalidLevels", "A stop loss or a take profit is required.");
        CheckLevels(p, sl, tp);
        return AttachSlTp(a, p, amount, sl, tp);
    }

    /// <summary>{OrderId, StopLoss, TakeProfit}: sets (or with both empty removes) the position's SL/TP.</summary>
    internal Position SetPositionSlTp(UserRecord u, TicketId positionId, double? stopLoss, double? takeProfit)
    {
        var (a, p) = OwnPosition(u, positionId);
        var sl = Level(stopLoss);
        var tp = Level(takeProfit);
        var existing = a.SlTpOrders.FirstOrDefault(x => x.PositionId == p.Id);
        if (sl == null && tp == null)
        {
            if (existing != null)
                DetachSlTp(a, existing);
            return p;
        }
        CheckLevels(p, sl, tp);
        AttachSlTp(a, p, existing?.Amount ?? p.Amount, sl, tp);
        return p;
    }

    internal SLTPOrder UpdateSlTp(UserRecord u, UpdateSLTPOrderRequest r)
    {
        var o = Find(u, a => a.SlTpOrders, x => x.Id == r.Id, "SLTPOrder", out var a);
        var p = a.Positions.First(x => x.Id == o.PositionId);
        var sl = Level(r.StopLoss);
        var tp = Level(r.TakeProfit);
        if (sl == null && tp == null)
            throw new ApiError(400, "InvalidLevels", "A stop loss or a take profit is required; delete the order instead.");
        CheckLevels(p, sl, tp);
        return AttachSlTp(a, p, r.Amount, sl, tp);
    }

    internal long DeleteSlTp(UserRecord u, TicketId id)
    {
        var o = Find(u, a => a.SlTpOrders, x => x.Id == id, "SLTPOrder", out var a);
        DetachSlTp(a, o);
        return 1;
    }

    internal bool DeleteAllSlTp(UserRecord u, AccountId id)
    {
        var a = Own(u, id);
        foreach (var o in a.SlTpOrders.ToList())
            DetachSlTp(a, o);
        return true;
    }

    internal List<SLTPOrder> SlTpOrders(UserRecord u, AccountId id) => Own(u, id).SlTpOrders.ToList();

    internal SLTPOrder SlTpOrder(UserRecord u, TicketId id) => Find(u, a => a.SlTpOrders, o => o.Id == id, "SLTPOrder", out _);

    // ---------------------------------------------------------------- alerts

    private double? Metric(AccountRecord a, Alert al, ref AccountSummary? summary)
    {
        switch (al.Condition)
        {
            case EnAlertConditions.BidGreater or EnAlertConditions.BidLess:
                return al.SymbolId is { } b && _market.GetQuote(b) is { } qb ? qb.Bid : null;
            case EnAlertConditions.AskGreater or EnAlertConditions.AskLess:
                return al.SymbolId is { } k && _market.GetQuote(k) is { } qa ? qa.Ask : null;
            case EnAlertConditions.BalanceGreater or EnAlertConditions.BalanceLess:
                return a.Balance;
            case EnAlertConditions.EquityGreater or EnAlertConditions.EquityLess:
                return (summary ??= Summary(a)).Equity;
            case EnAlertConditions.MarginLevelGreater or EnAlertConditions.MarginLevelLess:
                summary ??= Summary(a);
                return summary.UsedMargin > 0 ? summary.MarginLevel : null;
            case EnAlertConditions.ProfitLossGreater or EnAlertConditions.ProfitLossLess:
                return (summary ??= Summary(a)).FloatingProfitLoss;
            default:
                return null;
        }
    }

    /// <summary>An enabled alert whose condition holds (Greater: value &gt; Value, Less: value &lt; Value) hits
    /// once: hit time and price are set, it is disabled and pushed.</summary>
    private void CheckAlerts(AccountRecord a)
    {
        AccountSummary? summary = null;
        foreach (var al in a.Alerts)
        {
            if (!al.Enabled || Metric(a, al, ref summary) is not { } value)
                continue;
            var greater = (int)al.Condition % 2 == 1;
            if (greater ? value > al.Value : value < al.Value)
            {
                al.Enabled = false;
                al.HitDateTime = Now;
                al.HitPrice = value;
                Push(a, E.EVENT_TYPE_ALERT_TRIGGERED, al);
            }
        }
    }

    private void CheckAlertSymbol(EnAlertConditions condition, SymbolId? symbol)
    {
        if (!Enum.IsDefined(condition))
            throw new ApiError(400, "InvalidCondition", "Unknown alert condition.");
        if ((int)condition <= (int)EnAlertConditions.AskLess && (symbol is not { } s || _market.GetSymbol(s) == null))
            throw new ApiError(400, "SymbolRequired", "Price alerts need a known symbol.");
    }

    internal Alert NewAlert(UserRecord u, NewAlertRequest r)
    {
        var a = Own(u, r.AccountId);
        CheckAlertSymbol(r.Condition, r.SymbolId);
        var al = new Alert
        {
            Id = ++_alertId, AccountId = a.Id, SymbolId = (int)r.Condition <= 4 ? r.SymbolId : null,
            Condition = r.Condition, Type = r.Type, Value = r.Value, Enabled = true
        };
        a.Alerts.Add(al);
        Push(a, E.EVENT_TYPE_ALERT_ADD, al);
        return al;
    }

    internal Alert UpdateAlert(UserRecord u, UpdateAlertRequest r)
    {
        var al = Find(u, a => a.Alerts, x => x.Id == r.Id, "Alert", out var a);
        var condition = Enum.IsDefined(r.Condition) ? r.Condition : al.Condition;
        var symbol = r.SymbolId ?? al.SymbolId;
        CheckAlertSymbol(condition, symbol);
        al.Condition = condition;
        al.SymbolId = (int)condition <= (int)EnAlertConditions.AskLess ? symbol : null;
        if (Enum.IsDefined(r.Type))
            al.Type = r.Type;
        al.Value = r.Value;
        al.Enabled = r.Enabled;
        if (r.Enabled)
        {
            al.HitDateTime = null;
            al.HitPrice = null;
        }
        Push(a, E.AlertUpdate, al);
        return al;
    }

    internal bool DeleteAlert(UserRecord u, ulong id)
    {
        var al = Find(u, a => a.Alerts, x => x.Id == id, "Alert", out var a);
        a.Alerts.Remove(al);
        Push(a, E.EVENT_TYPE_ALERT_DELETE, al.Id);
        return true;
    }

    internal List<Alert> Alerts(UserRecord u, AccountId id) => Own(u, id).Alerts.ToList();

    internal Alert Alert(UserRecord u, ulong id) => Find(u, a => a.Alerts, x => x.Id == id, "Alert", out _);

    // ---------------------------------------------------------------- mails

    internal Mail SendMail(UserRecord from, SendMailRequest r)
    {
        var to = FindUser(r.Username) ?? throw new ApiError(404, "UserNotFound", $"No user {r.Username}.");
        var m = new Mail
        {
            Id = ++_mailId, From = from.UserName, To = to.UserName, Subject = r.Subject, Body = r.Body, DateTime = Now
        };
        to.Mails.Add(m);
        _bus.ToUser(to, E.EVENT_TYPE_WEBSOCKET_EVENT_MAIL_GROUP_OPEN, m);
        return m;
    }

    internal List<Mail> Mails(UserRecord u) => u.Mails.OrderByDescending(m => m.DateTime).ToList();

    internal Mail ReadMail(UserRecord u, ulong id)
    {
        var m = u.Mails.FirstOrDefault(x => x.Id == id) ?? throw new ApiError(404, "MailNotFound", $"Mail {id} not found.");
        m.IsRead = true;
        return m;
    }

    internal bool DeleteMail(UserRecord u, ulong id)
    {
        var m = u.Mails.FirstOrDefault(x => x.Id == id) ?? throw new ApiError(404, "MailNotFound", $"Mail {id} not found.");
        u.Mails.Remove(m);
        _bus.ToUser(u, E.EVENT_TYPE_WEBSOCKET_EVENT_MAIL_GROUP_CLOSE, m.Id);
        return true;
    }

    // ---------------------------------------------------------------- events socket subscription

    internal string Subscribe(Session s, AccountId id)
    {
        var a = Own(s.User, id);
        s.Accounts.Add(a.Id.Value);
        Push(a, E.EVENT_TYPE_ACCOUNT, Summary(a));
        return "subscribed";
    }

    internal string Unsubscribe(Session s, AccountId id)
    {
        s.Accounts.Remove(id.Value);
        return "unsubscribed";
    }
}
