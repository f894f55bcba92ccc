// Stand-in for the Unity engine's navigation: an agent walks straight at its destination over the
// floor at its speed, slides along static boxes rather than stepping into them, and turns toward
// its heading while it moves.
namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        public float radius = 0.5f;
        public float height = 2f;
        public float baseOffset;
        public float speed = 3.5f;
        public float acceleration = 8f;
        public float angularSpeed = 120f;
        public float stoppingDistance;
        public bool autoBraking = true;
        public bool updateRotation = true;
        public ObstacleAvoidanceType obstacleAvoidanceType;
        public int avoidancePriority = 50;
        public Vector3 velocity;

        private Vector3 target;
        private bool hasPath;

        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;

        public bool SetDestination(Vector3 destination)
        {
            target = destination;
            hasPath = isOnNavMesh;
            return hasPath;
        }

        public void ResetPath()
        {
            hasPath = false;
        }

        /// <summary>
        /// Complete when the destination is on the facility's floor and the agent's straight walk there
        /// meets no static box; partial when the walk is blocked; invalid off the floor.
        /// </summary>
        public bool CalculatePath(Vector3 destination, NavMeshPath path)
        {
            if (!isOnNavMesh || RoundManager.Instance == null || !RoundManager.Instance.OnFloor(destination))
            {
                path.status = NavMeshPathStatus.PathInvalid;
                return false;
            }
            Vector3 start = transform.position, walk = destination - start;
            walk.y = 0f;
            int steps = (int)System.Math.Ceiling(walk.magnitude / (radius / 2f));
            bool clear = true;
            for (int i = 1; i <= steps && clear; i++)
            {
                clear = !Physics.Blocks(start + walk * i / steps, radius, height);
            }
            path.status = clear ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        internal void Tick(float deltaTime)
        {
            velocity = Vector3.zero;
            if (!hasPath || !isOnNavMesh || deltaTime <= 0f)
            {
                return;
            }
            Vector3 position = transform.position;
            Vector3 toward = target - position;
            toward.y = 0f;
            float distance = toward.magnitude;
            if (distance <= stoppingDistance || distance < 0.01f)
            {
                return;
            }
            Vector3 step = toward / distance * Mathf.Min(speed * deltaTime, distance - stoppingDistance);
            Vector3 taken = Physics.Slide(position, step, radius, height);
            transform.position = position + taken;
            velocity = taken / deltaTime;
            if (updateRotation && velocity.sqrMagnitude > 1e-4f)
            {
                Vector3 euler = transform.eulerAngles;
                euler.y = Mathf.MoveTowardsAngle(euler.y, Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg,
                    angularSpeed * deltaTime);
                transform.eulerAngles = euler;
            }
        }
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status;
    }

    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance,
        LowQualityObstacleAvoidance
    }
}
