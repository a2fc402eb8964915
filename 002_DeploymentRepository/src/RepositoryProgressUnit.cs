/*
 * The unit in which repository progress is counted; Bytes is its only member.
 */
namespace Deployment.Repository;

public enum RepositoryProgressUnit
{
    Bytes
}
