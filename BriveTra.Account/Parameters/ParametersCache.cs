/*
 * A process-wide cache for the general parameters and the per-symbol parameters, reached by both
 * parameter services through Instance. Bulk writes replace whole references. SetSymbolParameters
 * builds a new dictionary and swaps it in, and ClearCache swaps in an empty one. A reader that
 * already holds the old dictionary therefore keeps a consistent snapshot. Single-symbol updates
 * write into whichever dictionary is current. The fields are volatile, so a swap made on one
 * thread is seen by reads on other threads.
 */
using System.Collections.Concurrent;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Parameters
{
    /// <summary>
    /// Thread-safe cache for parameters data
    /// </summary>
    public sealed class ParametersCache
    {
        /// <summary>
        /// Lazy builds the instance once, thread-safely, on the first access to Instance.
        /// </summary>
        private static readonly Lazy<ParametersCache> _instance = new(() => new ParametersCache());
        public static ParametersCache Instance => _instance.Value;

        private volatile GeneralParameters? _generalParameters;
        private volatile ConcurrentDictionary<SymbolId, SymbolParameters> _symbolParameters;
        
        private readonly FileLogger _logger;

        private ParametersCache()
        {
            _generalParameters = null;
            _symbolParameters = new ConcurrentDictionary<SymbolId, SymbolParameters>();
            
            _logger = LogManager.Instance.GetLogger(nameof(ParametersCache));

            _logger.Info("ParametersCache initialized");
        }

        #region General Parameters

        public void SetGeneralParameters(GeneralParameters parameters)
        {
            ArgumentNullException.ThrowIfNull(parameters);

            _generalParameters = parameters;

            _logger.Info("General parameters cached");
        }

        public GeneralParameters? GetGeneralParameters()
        {
            return _generalParameters;
        }

        #endregion

        #region Symbol Parameters

        public void SetSymbolParameters(List<SymbolParameters> symbolParametersList)
        {
            ArgumentNullException.ThrowIfNull(symbolParametersList);

            // The new dictionary is filled before it is published in a single assignment, so
            // readers see either the old set or the complete new one. If the list holds two items
            // with the same SymbolId, the later one wins. The dictionary can then hold fewer
            // entries than the Count logged below.
            var newDict = new ConcurrentDictionary<SymbolId, SymbolParameters>();
            foreach (var symbolParam in symbolParametersList)
            {
                newDict[symbolParam.SymbolId] = symbolParam;
            }
            _symbolParameters = newDict;

            _logger.Info($"Symbol parameters cached Count: {symbolParametersList.Count}");
        }

        public void AddOrUpdateSymbolParameter(SymbolParameters symbolParameter)
        {
            ArgumentNullException.ThrowIfNull(symbolParameter);

            // Adds the entry for this symbol, or replaces it, in the dictionary that is currently
            // published.
            _symbolParameters[symbolParameter.SymbolId] = symbolParameter;

            _logger.Info($"Symbol parameter updated for SymbolId: {symbolParameter.SymbolId}");
        }

        public SymbolParameters? GetSymbolParameters(SymbolId symbolId)
        {
            // For an unknown id, TryGetValue leaves param at its default, and that default is
            // returned.
            _symbolParameters.TryGetValue(symbolId, out var param);
            return param;
        }

        public List<SymbolParameters> GetAllSymbolParameters()
        {
            // Copies the values into a new list, so callers can change the list without affecting
            // the cache.
            return _symbolParameters.Values.ToList();
        }
        
        #endregion

        public bool HasGeneralParameters()
        {
            return _generalParameters != null;
        }

        public bool HasSymbolParameters()
        {
            // Checks whichever dictionary is current, so after ClearCache this returns false
            // again.
            return !_symbolParameters.IsEmpty;
        }

        public void ClearCache()
        {
            _generalParameters = null;
            _symbolParameters = new ConcurrentDictionary<SymbolId, SymbolParameters>();
            _logger.Info("Cache cleared");
        }

        public int GetSymbolParametersCount()
        {
            return _symbolParameters.Count;
        }
    }
}
