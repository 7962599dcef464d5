using System;
using System.Linq;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Providers.Storage;
using Xunit;

namespace Terminal.Tests
{
    // Run alone: these tests set the shared commission rules (the jobs also the shared address dictionary).
    [CollectionDefinition(nameof(LogicTests), DisableParallelization = true)]
    public class LogicAlone { }

    // 004/008: rules the payment and life-cycle logic rest on.
    [Collection(nameof(LogicTests))]
    public class LogicTests
    {
        const ushort Item = 7;
        static readonly long Noon = TimeSpan.FromHours(12).Ticks;

        public LogicTests()
        {
            ScratchWorkFolder.Init();
            // Two ranges of one item: 2 flat below 100, 1% (at least 3) from 100 up.
            CommissionsLogic.Instance.Init(new[]
            {
                Tarif(0, 100, abs: 2, percent: 0, min: 0),
                Tarif(100, 0, abs: 0, percent: 1, min: 3),
            });
        }

        static Commission Tarif(decimal from, decimal to, decimal abs, decimal percent, decimal min) => new Commission
        {
            ItemId = Item, FromAmount = from, ToAmount = to, AbsoluteAmount = abs, Percent = percent, MinAmount = min,
            CommissionType = CommissionType.Standard, FromTime = DateTime.MinValue, ToTime = DateTime.MinValue.AddDays(1).AddTicks(-1),
        };

        [Fact]
        public void CommissionIsTakenFromTheRangeTheAmountFallsIn()
        {
            var low = CommissionsLogic.Instance.GetCommission(Item, 50, Noon, PaymentType.Simple, false, null);
            Assert.Equal((2m, 48m), (low.CurrentAmount, low.CurrentEnrolment));
            // 100 opens the upper range: 1% is 1, raised to its minimum 3.
            var edge = CommissionsLogic.Instance.GetCommission(Item, 100, Noon, PaymentType.Simple, false, null);
            Assert.Equal((3m, 97m), (edge.CurrentAmount, edge.CurrentEnrolment));
            // Reverse: crediting 200 needs 202 in the low range, above its end, so the upper range gives 203.
            var reverse = CommissionsLogic.Instance.GetCommissionReverse(Item, 200, Noon, PaymentType.Simple, false, null);
            Assert.Equal((3m, 203m), (reverse.CurrentAmount, reverse.BringedAmount));
        }

        [Fact]
        public void DiscountTakesItsShareOfTheCommissionOnce()
        {
            // A 50% discount halves the flat 2 of the low range, forward as in reverse.
            var forward = CommissionsLogic.Instance.GetCommission(Item, 50, Noon, PaymentType.Simple, false, null, 50);
            var reverse = CommissionsLogic.Instance.GetCommissionReverse(Item, 49, Noon, PaymentType.Simple, false, null, 50);
            Assert.Equal((1m, 1m), (forward.CurrentAmount, reverse.CurrentAmount));
        }

        [Fact]
        public void BasketMoneyGoesInOrderAndTheLastPaymentTakesTheRest()
        {
            PaymentReduced Wants(decimal sum) => new PaymentReduced { ItemId = Item, DesiredAmount = sum };
            var basket = new PaymentsBundle { Payments = new[] { Wants(50), Wants(30) } };

            decimal inserted = 100;
            Assert.True(basket.DistributeMoney(ref inserted, false, 1, true));
            Assert.Equal((50m, 2m), (basket.Payments[0].PayAmount, basket.Payments[0].CommissionAmount));
            Assert.Equal((46m, 2m), (basket.Payments[1].PayAmount, basket.Payments[1].CommissionAmount));
            Assert.Equal(0m, inserted);

            // Not enough for the second payment: it takes what is left and the basket reports the shortage.
            inserted = 60;
            Assert.False(basket.DistributeMoney(ref inserted, false, 1, true));
            Assert.Equal(6m, basket.Payments[1].PayAmount);
        }

        [Fact]
        public void BundleCommissionIsForItsDesiredAmountBeforeTheMoneyIsIn()
        {
            // Nothing distributed yet: crediting 200 takes the upper range's 3.
            var bundle = new PaymentsBundle { Payments = new[] { new PaymentReduced { ItemId = Item, DesiredAmount = 200 } } };
            Assert.Equal(3m, bundle.GetCommisionAmountForDesiredAmount());
            // The item's card commissions count for emoney alone: cash keeps the range's 3.
            bundle.Payments[0].AcquiringCommissions = new[] { new Commission { AbsoluteAmount = 10 } };
            Assert.Equal((3m, 10m), (bundle.GetCommisionAmountForDesiredAmount(), bundle.GetCommisionAmountForDesiredAmount(true)));
        }

        [Fact]
        public void ResidueTakesTheLastCentAndLeavesNothing()
        {
            var debt = new PaymentReduced { ItemId = Item, DesiredAmount = 50, PaymentType = PaymentType.Residue };
            decimal inserted = 52.01m;
            Assert.True(debt.DistributeMoney(ref inserted, false, 1));
            Assert.Equal((52.01m, 0m), (debt.TotalAmount, inserted));
        }

        [Fact]
        public void StrongEncashmentListsTheWaitingPaymentsWithThoseOfWaitingBaskets()
        {
            ulong group = (ulong)DateTime.Now.Ticks;
            var stored = new[] { PaymentStatus.Wait, PaymentStatus.Success, PaymentStatus.Wait, PaymentStatus.Wait }.Select((status, i) =>
                new Entities.Payment { Cheque = (group * 10 + (ulong)i).ToString(), Status = status, GroupId = i < 2 ? 0 : group, ItemId = Item, Created = DateTime.Now }).ToArray();
            var basket = new PaymentsInBasket(0) { PackageId = group, Status = PaymentStatus.Wait, CreatedDT = DateTime.Now, Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            foreach (var p in stored) TotalStorage.Instance.PaymentsData.Store(p);
            TotalStorage.Instance.PaymentsGroupData.Store(basket);

            var cheques = new CheckStrongIncass().GetWaitingPayments().Select(p => p.Cheque).ToList();
            Assert.Equal(new[] { true, false, true, true }, stored.Select(p => cheques.Contains(p.Cheque)));

            // Closed again, so no queue of deposited payments takes them up later.
            foreach (var p in stored) { p.Status = PaymentStatus.Success; TotalStorage.Instance.PaymentsData.Store(p); }
            basket.Status = PaymentStatus.Success;
            TotalStorage.Instance.PaymentsGroupData.Store(basket, group);
        }
    }
}
