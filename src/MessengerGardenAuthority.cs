/*
 * Sends garden requests through the signed-in session's client and refuses once that session has
 * moved on since this adapter was built.
 */
using System;
using System.Threading.Tasks;

namespace PowerDesktop
{
    // 菜园专用的信使身份适配器。它只借用已登录会话的认证连接，
    // 不把令牌交给菜园。
    internal sealed class MessengerGardenAuthority : IGardenAuthority
    {
        private readonly MessengerSession session;
        private readonly MessengerClient client;
        private readonly int generation;
        private readonly string accountId;
        internal MessengerGardenAuthority(MessengerSession active)
        {
            session = active;
            client = active.Current;
            generation = active.Generation;
            accountId = client.AccountId;
        }
        public string AccountId { get { return accountId; } }
        /// <summary>
        /// Throws if the session now holds another client, has a new generation, or is no longer
        /// configured, compared with the constructor's captured values.
        /// </summary>
        private void Check()
        {
            if (!ReferenceEquals(session.Current, client) ||
                session.Generation != generation || !session.Configured)
            {
                throw new InvalidOperationException("账号已改变，请重新打开菜园。");
            }
        }
        public async Task<GardenReply> Send(string path, object body)
        {
            Check();
            GardenReply reply = await client.GardenRequest(path, body).ConfigureAwait(false);
            // Checked again after the await, so a reply received across an account change is
            // thrown away rather than returned.
            Check();
            return reply;
        }
    }
}
