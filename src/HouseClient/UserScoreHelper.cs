/*
 * Turns a score into a message offering VIP months at 75 points each, plus one bonus month per
 * five months.
 */
namespace HouseClient
{
    public class UserScoreHelper
    {
        //需要积分
        private const int NEED_SCORE = 75;

        public static string GetScoreInfo(int score)
        {
            int vipDays = score / NEED_SCORE;
            string result = "您当前有积分：" + score + "，";
            if (vipDays == 0)
            {
                return result + "还需要继续努力";
            }
            else
            {
                // For example, score 450 gives 450/75 = 6 months and 6/5 = 1 bonus, so it offers
                // 7; score 74 gives 0 and the encouragement text.
                int bonusDays = vipDays / 5;
                if (bonusDays > 0)
                {
                    vipDays = vipDays + bonusDays;
                }
                return result + "可兑换" + vipDays.ToString() + "个月VIP服务，<a href='/user/Integral/IntegralGoods.aspx'>兑换</a>";
            }
        }
    }
}
