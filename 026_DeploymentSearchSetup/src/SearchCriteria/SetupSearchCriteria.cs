/*
 * Search criteria for setups with no filters, so converting to or from a parameter dictionary
 * changes neither the dictionary nor the criteria.
 */
using System.Collections.Generic;
using Deployment.Repository;
using Deployment.Repository.Setup;

namespace Deployment.Search.Setup.SearchCriteria
{
    public class SetupSearchCriteria : ISearchCriteria<SetupKey, SetupVersion>
    {
        /// <summary>
        /// Any incoming parameters are ignored, so every instance is equivalent whatever it was
        /// built from.
        /// </summary>
        public void MaterializeFromDictionary(IDictionary<string, string> parameters, IArtifactHandler<SetupKey, SetupVersion> artifactHandler)
        {
        }

        public void SerializeToDictionary(IDictionary<string, string> parameters, IArtifactHandler<SetupKey, SetupVersion> artifactHandler)
        {
        }
    }
}
