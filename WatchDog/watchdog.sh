#!/bin/sh
# Starts WatchDog from work/Program. exec: no other process line may name WatchDog.exe (WatchDog reboots then).
cd "$(dirname "$0")" && exec mono WatchDog.exe
