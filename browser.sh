#!/bin/sh
echo "$@" >> /tmp/run-15/browser.log
