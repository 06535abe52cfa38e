/*
 * Reads one account's positions from the position repository and derives views of them: lists
 * filtered by symbol, side or sign of profit/loss, time-ordered buy/sell pairs, net and per-side
 * volumes, and per-symbol groups. Each public method calls GetByAccountId once and copies what it
 * selects into a new collection. A caller can therefore remove positions from the repository
 * afterwards without the returned result changing. The only state kept is the injected repository.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Batch
{
	public sealed class BatchOperations
	{
		/// <summary>
		/// Orders positions oldest first by their DateTime, so that buys and sells line up for
		/// pairing.
		/// </summary>
		private static readonly Comparison<Position> CompareByDateTime = static (left, right) => left.DateTime.CompareTo(right.DateTime);
		private readonly IPositionRepository _positionRepository;

		public BatchOperations(IPositionRepository positionRepository)
		{
			// A null repository fails here at construction rather than on the first query.
			_positionRepository = positionRepository ?? throw new ArgumentNullException(nameof(positionRepository));
		}

		public IEnumerable<Position> GetPositionsBySymbol(AccountId accountId, SymbolId symbolId)
		{
			var positions = new List<Position>();
			foreach (var position in _positionRepository.GetByAccountId(accountId))
			{
				if (position.SymbolId == symbolId)
				{
					positions.Add(position);
				}
			}

			return positions;
		}

		public IEnumerable<Position> GetPositionsBySide(AccountId accountId, EnSideType side)
		{
			var positions = new List<Position>();
			foreach (var position in _positionRepository.GetByAccountId(accountId))
			{
				if (position.Side == side)
				{
					positions.Add(position);
				}
			}

			return positions;
		}

		/// <summary>
		/// Only a strictly positive ProfitLoss counts. A position at exactly zero appears neither
		/// here nor in GetLosingPositions.
		/// </summary>
		public IEnumerable<Position> GetProfitablePositions(AccountId accountId)
		{
			var positions = new List<Position>();
			foreach (var position in _positionRepository.GetByAccountId(accountId))
			{
				if (position.ProfitLoss > 0)
				{
					positions.Add(position);
				}
			}

			return positions;
		}

		public IEnumerable<Position> GetLosingPositions(AccountId accountId)
		{
			var positions = new List<Position>();
			foreach (var position in _positionRepository.GetByAccountId(accountId))
			{
				if (position.ProfitLoss < 0)
				{
					positions.Add(position);
				}
			}

			return positions;
		}

		/// <summary>
		/// Pairs the i-th oldest buy of the symbol with its i-th oldest sell, and leaves out the
		/// surplus on the longer side. Example: buys B1&lt;B2&lt;B3 by time and sells S1&lt;S2 give
		/// (B1,S1) and (B2,S2), and B3 stays unpaired. List.Sort is not stable, so positions with
		/// equal DateTime may pair in either order.
		/// </summary>
		public IEnumerable<(Position BuyPosition, Position SellPosition)> GetHedgedPositionPairs(AccountId accountId, SymbolId symbolId)
		{
			var buyPositions = new List<Position>();
			var sellPositions = new List<Position>();

			foreach (var position in _positionRepository.GetByAccountId(accountId))
			{
				if (position.SymbolId != symbolId)
				{
					continue;
				}

				if (position.Side == EnSideType.Buy)
				{
					buyPositions.Add(position);
				}
				else if (position.Side == EnSideType.Sell)
				{
					sellPositions.Add(position);
				}
			}

			buyPositions.Sort(CompareByDateTime);
			sellPositions.Sort(CompareByDateTime);

			var hedgedPairs = new List<(Position, Position)>();
			for (int i = 0; i < Math.Min(buyPositions.Count, sellPositions.Count); i++)
			{
				hedgedPairs.Add((buyPositions[i], sellPositions[i]));
			}

			return hedgedPairs;
		}

		/// <summary>
		/// Returns the absolute net volume, so the direction is lost. Buys of 1.5 and 0.5 against a
		/// 0.7 sell give |2.0 - 0.7| = 1.3, and equal sides give 0. Positions whose side is neither
		/// Buy nor Sell are not counted.
		/// </summary>
		public double CalculateTotalExposure(AccountId accountId, SymbolId symbolId)
		{
			double totalBuyVolume = 0;
			double totalSellVolume = 0;

			foreach (var position in _positionRepository.GetByAccountId(accountId))
			{
				if (position.SymbolId != symbolId)
				{
					continue;
				}

				if (position.Side == EnSideType.Buy)
				{
					totalBuyVolume += position.Amount;
				}
				else if (position.Side == EnSideType.Sell)
				{
					totalSellVolume += position.Amount;
				}
			}

			return Math.Abs(totalBuyVolume - totalSellVolume);
		}

		/// <summary>
		/// Sums the same way as CalculateTotalExposure but returns both totals without netting
		/// them. With no matching positions both are 0.
		/// </summary>
		public (double BuyVolume, double SellVolume) GetVolumesBySide(AccountId accountId, SymbolId symbolId)
		{
			double totalBuyVolume = 0;
			double totalSellVolume = 0;

			foreach (var position in _positionRepository.GetByAccountId(accountId))
			{
				if (position.SymbolId != symbolId)
				{
					continue;
				}

				if (position.Side == EnSideType.Buy)
				{
					totalBuyVolume += position.Amount;
				}
				else if (position.Side == EnSideType.Sell)
				{
					totalSellVolume += position.Amount;
				}
			}

			return (totalBuyVolume, totalSellVolume);
		}

		/// <summary>
		/// Builds the groups in one pass keyed by SymbolId, and each group keeps the repository's
		/// order. The order of the groups themselves follows Dictionary enumeration, which .NET
		/// does not specify.
		/// </summary>
		public IEnumerable<IGrouping<SymbolId, Position>> GroupPositionsBySymbol(AccountId accountId)
		{
			var grouped = new Dictionary<SymbolId, List<Position>>();
			foreach (var position in _positionRepository.GetByAccountId(accountId))
			{
				if (!grouped.TryGetValue(position.SymbolId, out var group))
				{
					group = [];
					grouped[position.SymbolId] = group;
				}

				group.Add(position);
			}

			var groupings = new List<IGrouping<SymbolId, Position>>(grouped.Count);
			foreach (var item in grouped)
			{
				groupings.Add(new PositionGrouping(item.Key, item.Value));
			}

			return groupings;
		}

		/// <summary>
		/// Minimal IGrouping that wraps a collected list, giving callers the same shape as LINQ
		/// GroupBy.
		/// </summary>
		private sealed class PositionGrouping : IGrouping<SymbolId, Position>
		{
			private readonly IEnumerable<Position> _positions;

			public PositionGrouping(SymbolId key, IEnumerable<Position> positions)
			{
				Key = key;
				_positions = positions;
			}

			public SymbolId Key { get; }

			public IEnumerator<Position> GetEnumerator()
			{
				return _positions.GetEnumerator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
		}
	}
}
